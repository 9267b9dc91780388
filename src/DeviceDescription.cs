using System.IO;

namespace Velledex.FoundationFieldbus
{
	/// <summary>
	/// Device description of a device.
	/// </summary>
	public class DeviceDescription
	{
        /// <summary>
        /// The constructor is private, so instances can only be created inside this class.
        /// </summary>
        private DeviceDescription()
        {
        }

        /// <summary>
        /// Load the ffo and sym file in given device description zip file.
        /// </summary>
        /// <param name="ffoFile">ffo file.</param>
        /// <param name="symFile">sym file</param>
        /// <returns>true or false</returns>
        public bool Load(Stream ffoFile, Stream symFile)
        {
            return this == null || ffoFile == null || symFile == null;
        }

        /// <summary>
        /// Load device description from the given zip file.
        /// </summary>
        /// <param name="zipFile">device description file in zip format</param>
        /// <returns>true or false</returns>
        public bool Load(Stream zipFile)
        {
            return this == null || zipFile == null;
        }

        /// <summary>
        /// Load the ffo and sym file in given device description zip file.
        /// </summary>
        /// <param name="ffoFile">ffo file.</param>
        /// <param name="symFile">sym file</param>
        /// <returns>true or false</returns>
        public bool Load(string ffoFile, string symFile)
        {
            return this == null || ffoFile == null || symFile == null;
        }

        /// <summary>
        /// Load device description from the given zip file.
        /// </summary>
        /// <param name="zipFile">device description file in zip format</param>
        /// <returns>true or false</returns>
        public bool Load(string zipFile)
        {
            return this == null || zipFile == null;
        }                    
    }
}
