namespace FirmwareUpdateRes
{
    /// <summary>
    /// One bundled firmware, by its version; FirmwareUpdateRes.GetFirmwareResource finds its image.
    /// </summary>
    public class FirmwareVersion
    {
        public FirmwareVersion(int version)
        {
            Version = version;
        }

        public int Version { get; private set; }

        /// <summary>
        /// Shown in the picker: high and low byte in decimal, e.g. 0x1119 gives "17.25".
        /// </summary>
        public override string ToString()
        {
            return ((Version >> 8) & 0xff).ToString() + "." + (Version & 0xff).ToString();
        }
    }
}
