namespace GARVATRO.Database
{
    /// <summary>
    /// Message types of the binary export parts. The user and training messages use the literal
    /// types 0, 1, 5 and 6; these come after them, each distinct.
    /// </summary>
    public class Enums
    {
        public enum MESSAGE_TYPE : short
        {
            UserContTrainingEvent = 10,
            UserWeightEvent = 11,
            TrainingSettingsParameter = 12,
            UserZoneEvent = 13
        };
    }

    public class BinMessageType
    {
        public const short MSG_TRAINING_COOLDOWN = 20;
        public const short MSG_IPN_TEST_RES = 21;
    }

    public class MsgTypes
    {
        public const short MSG_TYPE_TRAINING_DATA = 30;
    }

    /// <summary>
    /// Bits of the field mask of a binary training data point: which optional fields follow.
    /// </summary>
    [System.Flags]
    public enum TrainingDataMask : uint
    {
        TD_MSKPOWER = 0x1,
        TD_MSKRPM = 0x2,
        TD_MSKGRADE = 0x4,
        TD_MSKGEAR = 0x8,
        TD_MSKPULSEPERC = 0x10,
        TD_MSKPOSITIONGEO = 0x20,
        TD_MSKAUTOPOWER = 0x40,
        TD_MSKSTROKES = 0x80,
        TD_MSKPULSEAREAHI = 0x800,
        TD_MSKMAXPULSE = 0x1000,
        TD_MSKRPMAREA = 0x2000,
        TD_MSKRANGETYPE = 0x4000,
        TD_MSKINSHADOW = 0x8000
    }
}
