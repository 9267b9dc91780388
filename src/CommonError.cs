/*
 * Models a fixed 20-byte error message body. ReceiveData reads the class, subclass, a reserved
 * byte, an additional code and a 16-byte description in that order. SendData writes them back in
 * the same order, and GetDataSize reports the matching length. ToString builds a readable summary
 * from the decoded fields.
 */
using System;
using System.Text;
using System.IO;

namespace Velledex.FoundationFieldbus
{
    #region CommonError Class -- Page 19-21
    /// <summary>
    /// CommonError Class
    /// </summary>
    class CommonError : FdaMsg
    {
        private byte errClass;
        private byte errSubclass;
        private byte reserved;
        private byte additionalCode;
        /// <summary>
        /// Starts as 16 zero bytes, so an instance that never received data still sends a full
        /// 20-byte body and Descr yields an empty string.
        /// </summary>
        private byte[] descr = new byte[16]; 

        public CommonError()
        {
            protocolId = 0;
            cnfmMsgType = 3;
            cnfmFlag = true;
            serviceId = 0;
            Name = "CommonError";
        }

        public byte ErrorClass
        {
            get
            {
                return errClass;
            }
        }

        public byte ErrorSubClass
        {
            get
            {
                return errSubclass;
            }
        }

        public byte AdditionalCode
        {
            get
            {
                return additionalCode;
            }
        }

        public string Descr
        {
            get
            {
                // Spaces and NUL bytes at either end are trimmed, so a description field that
                // holds only padding gives an empty string.
                return Encoding.UTF8.GetString(descr).Trim(' ', '\0');
            }
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            errClass = readByte(inBuffer);
            errSubclass = readByte(inBuffer);
            // The reserved byte has no property; it is kept only so SendData can write it back
            // unchanged.
            reserved = readByte(inBuffer);
            additionalCode = readByte(inBuffer);
            descr = readByteArray(inBuffer, 16);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(errClass);
            outBuffer.Write(errSubclass);
            outBuffer.Write(reserved);
            outBuffer.Write(additionalCode);
            outBuffer.Write(descr);
        }

        public override string ToString()
        {
            // Four formats are possible: the description is added only when non-empty, and the
            // additional code only when non-zero. For example, class 1, subclass 2, code 0 and a
            // blank description show just the class and subclass.
            if (Descr.Length != 0)
            {
                if (AdditionalCode == 0)
                    return string.Format("{0}, Error Class: {1}, Error SubClass: {2},  Error description: {3}", base.ToString(), ErrorClass, ErrorSubClass, Descr);
                else
                    return string.Format("{0}, Error Class:{1}, Error SubClass:{2}, Additional Code:{3}, Error description: {4}", base.ToString(), ErrorClass, ErrorSubClass, AdditionalCode, Descr);
            }

            if (AdditionalCode == 0)
                return string.Format("{0}, Error Class: {1}, Error SubClass: {2}", base.ToString(), ErrorClass, ErrorSubClass);
            else
                return string.Format("{0}, Error Class:{1}, Error SubClass:{2}, Additional Code:{3}", base.ToString(), ErrorClass, ErrorSubClass, AdditionalCode);
        }

        protected override uint GetDataSize()
        {
            // Four single bytes plus the 16-byte description.
            return 20;
        }
    }
    #endregion
}
