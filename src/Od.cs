using System;
using System.IO;
using System.Net;

namespace Velledex.FoundationFieldbus
{
	internal class Od
	{
		uint firstIndexSOD;
		
		public Od(Byte[] data, bool longFormat)
		{
			if (data == null)
			{
				throw new ArgumentException("Input array cannot be null in creating a Od.");
			}     

 			MemoryStream ms = null;
			BinaryReader br = null;
			try
			{
				if (longFormat)
				{
					ms = new MemoryStream(data, 17, 2);
				}
				else
				{
					ms = new MemoryStream(data, 9, 2);
				}
				br = new BinaryReader(ms);
				firstIndexSOD = (uint)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16());

                Cfg770.FirstIndexSOD = firstIndexSOD;
			}       
			finally
			{
				if(br != null)
				{
					br.Close();
				}
				if(ms != null)
				{
					ms.Close();
				}
			}
		}

        internal uint getFirstIndexSOD()
        {
            return firstIndexSOD;
        }
    }
}
