using System.Collections.Generic;

namespace FirmwareUpdateRes
{
    /// <summary>
    /// The firmware bundled with the program. The image is a resource of the program, found by
    /// GetFirmwareResource as a URI relative to the application.
    /// </summary>
    public static class FirmwareUpdateRes
    {
        /// <summary>
        /// Device IDs the bundled firmware fits: a full 5-character ID, or the 4-character start
        /// shared by a family of IDs. The callers try the first 5 characters, then the first 4.
        /// </summary>
        public static readonly List<string> InternFirmwareID = new List<string> { "EE20R" };

        /// <summary>
        /// Version of the bundled firmware, high byte and low byte as the console reports its
        /// protocol version: 0x1119 is "17.25". Consoles below 0x1118 cannot be updated.
        /// </summary>
        public static readonly int InternFirmwareVersion = 0x1119;

        /// <summary>
        /// Every bundled firmware, offered in the version picker.
        /// </summary>
        public static readonly List<FirmwareVersion> Firmwares = new List<FirmwareVersion> { new FirmwareVersion(InternFirmwareVersion) };

        /// <summary>
        /// Relative URI of the image of a version, e.g. 0x1119 gives
        /// "FirmwareUpdateRes/firmware_1725.bin" (high and low byte, two digits each).
        /// </summary>
        public static string GetFirmwareResource(int version)
        {
            return "FirmwareUpdateRes/firmware_" + ((version >> 8) & 0xff).ToString("D2") + (version & 0xff).ToString("D2") + ".bin";
        }

        /// <summary>
        /// The bundled firmware of that version, or null when none is bundled.
        /// </summary>
        public static FirmwareVersion GetFirmware(int version)
        {
            foreach (FirmwareVersion fw in Firmwares)
                if (fw.Version == version)
                    return fw;
            return null;
        }
    }
}
