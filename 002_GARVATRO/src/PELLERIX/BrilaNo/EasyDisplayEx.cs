/*
 * Defines byte-sized values for display brightness, coloured and dimmable display elements, and
 * key bit masks. Brightness spans 0 to 255 and uses -1 as a not-set marker outside that range. The
 * element enums are zero-based indexes: 0x00 to 0x04 for colours and 0x00 to 0x0D for levels.
 */
using Newtonsoft.Json;

namespace PELLERIX.BrilaNo
{
    public enum DisplayBrightness
    {
        NotSet = -1,
        No     =  0,
        Lowest = 12,
        Display= 25,
        Low    = 50,
        Medium =125,
        High   =255,
    };

    public enum DisplayColorElements
    {
        ColorKey1       = 0x00,
        ExternRingUpper = 0x01,
        ExternRingLower = 0x02,
        InternRingUpper = 0x03,
        InternRingLower = 0x04,
    };

    public enum DisplayLevelElements
    {
        Button1         = 0x00, 
        Button2         = 0x01,
        Button3         = 0x02,
        Button4         = 0x03,
        Button5         = 0x04,
        Button6         = 0x05,
        Button7         = 0x06,
        Button8         = 0x07,
        ElnerioLogo     = 0x08,
        DisplayText     = 0x09,
        ExternRingUpper = 0x0A,
        ExternRingLower = 0x0B,
        InternRingUpper = 0x0C,
        InternRingLower = 0x0D,
    };

    public enum KeyMasks
    {
        /// <summary>
        /// PulseHold through Plus are single bits covering 0x01 to 0x80 and can be tested with AND.
        /// The wheel values 0x81 to 0x84 combine bit 0x80 with low bits, so they must be compared
        /// for equality. For example, 0x81 &amp; 0x80 is nonzero and would also read as Plus.
        /// </summary>
        PulseHold           = 0x01,
        RPM                 = 0x04,
        Pulse               = 0x10,
        Minus               = 0x20,
        OK                  = 0x40,
        Plus                = 0x80,
        WheelUp             = 0x81,
        WheelDown           = 0x82,
        WheelLeft           = 0x83,
        WheelRight          = 0x84,
        Power               = 0x02,
        Time                = 0x08,
    }
}
