using System.Runtime.InteropServices;

namespace GARVATRO.DeviceList
{
    /// <summary>
    /// Keyboard class record. Device.KeyboardName refers to one of these by its Name. Unlike Device
    /// and DeviceClass, every member here has a public setter. All flags default to false and all
    /// key codes to 0.
    /// </summary>
    public struct DeviceKeyboard
    {
        string keyboardName;            // Name der KeyboardKlasse (eindeutig)
        bool useTIKP;                   // Tastatur arbeitet an der seriellen Schnittstelle
        bool useKR;                     // Tastatur arbeitet über K-Schnittstelle
        bool useSI;                     // Tastatur arbeitet über SI-Schnittstelle
        bool useKRE;                    // Tastatur arbeitet über K-Schnittstelle (erkennt externe Taster)
        bool hasGearPanels;             // zusätzliche Fadenkreuztaster
        bool hasLightShow;              // die alte Discobeleuchtung am R1000
        
        /// <summary>
        /// Key codes are plain ints with no range check. A code that is never set stays 0.
        /// </summary>
        int minusMask;                  // Taste (-) gedrückt
        int plusMask;                   // Taste (+) gedrückt
        int leftMask;                   // Taste links (Bedeutung gerätespezifisch, bin nicht wirklich einheitlich)
        int rightMask;                  // Taste rechts (Bedeutung gerätespezifisch, bin nicht wirklich einheitlich)
        int upMask;                     // Taste (^) gedrückt (nicht voll kompatibel mit Zahlentasten, siehe Mäuseklaviaturcode)
        int downMask;                   // Taste (v) gedrückt (nicht voll kompatibel mit Zahlentasten)
        int okMask;                     // Taste (OK) gedrückt
        int extLeftUpMask;              // externer Taster links-oben
        int extLeftDownMask;            // externer Taster links-unten
        int extRightUpMask;             // externer Taster rechts-oben
        int extRightDownMask;           // externer Taster rechts-unten

        /// <summary>
        /// Name der Keyboardklasse
        /// </summary>
        public string Name
        {
            get { return keyboardName; }
            set { keyboardName = value; }
        }

        /// <summary>
        /// Keyboard per TIKP
        /// </summary>
        public bool UseTIKP
        {
            // U1 passes each flag through interop as one byte in both directions. The same applies
            // to every flag below.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return useTIKP; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { useTIKP = value; }
        }

        /// <summary>
        /// KeyboardR mit erweitertem Kommandoset
        /// </summary>
        public bool UseKR
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return useKR; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { useKR = value; }
        }

        /// <summary>
        /// Keyboard per SI-Protokoll (funktioniert nicht am Laufband, die sind für SI im Weg)
        /// </summary>
        public bool UseSI
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return useSI; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { useSI = value; }
        }

        /// <summary>
        /// KeyboardR mit erweitertem Kommandoset, erkennt externe Taster
        /// </summary>
        public bool UseKRE
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return useKRE; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { useKRE = value; }
        }

        /// <summary>
        /// zusätzliche Fadenkreuztaster
        /// </summary>
        public bool HasGearPanels
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return hasGearPanels; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { hasGearPanels = value; }
        }

        /// <summary>
        /// Discobeleuchtung (R1000 version 1)
        /// </summary>
        public bool HasLightShow
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return hasLightShow; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { hasLightShow = value; }
        }

        /// <summary>
        /// Kommunikation ohne Bedienpanel möglich
        /// </summary>
        public bool CanUseWithoutPanel
        {
            // True when at least one of the four transports is set. Gear panels and light show do
            // not count. With every flag at its default, this is false.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return (useTIKP || useKR || useSI || useKRE); }
        }

        /// <summary>
        /// Code Taste (-)
        /// </summary>
        public int MinusMask
        {
            get { return minusMask; }
            set { minusMask = value; }
        }

        /// <summary>
        /// Code Taste (+)
        /// </summary>
        public int PlusMask
        {
            get { return plusMask; }
            set { plusMask = value; }
        }

        /// <summary>
        /// Code Taste links (device specific meaning)
        /// </summary>
        public int LeftMask
        {
            get { return leftMask; }
            set { leftMask = value; }
        }

        /// <summary>
        /// Code Taste rechts (device specific meaning)
        /// </summary>
        public int RightMask
        {
            get { return rightMask; }
            set { rightMask = value; }
        }

        /// <summary>
        /// Code Taste (^)
        /// </summary>
        public int UpMask
        {
            get { return upMask; }
            set { upMask = value; }
        }

        /// <summary>
        /// Code Taste (v)
        /// </summary>
        public int DownMask
        {
            get { return downMask; }
            set { downMask = value; }
        }

        /// <summary>
        /// Code Taste OK
        /// </summary>
        public int OKMask
        {
            get { return okMask; }
            set { okMask = value; }
        }

        /// <summary>
        /// Code externer Taster linksoben
        /// </summary>
        public int ExtLeftUpMask
        {
            get { return extLeftUpMask; }
            set { extLeftUpMask = value; }
        }

        /// <summary>
        /// Code externer Taster linksunten
        /// </summary>
        public int ExtLeftDownMask
        {
            get { return extLeftDownMask; }
            set { extLeftDownMask = value; }
        }

        /// <summary>
        /// Code externer Taster rechtsoben
        /// </summary>
        public int ExtRightUpMask
        {
            get { return extRightUpMask; }
            set { extRightUpMask = value; }
        }

        /// <summary>
        /// Code externer Taster rechtsunten
        /// </summary>
        public int ExtRightDownMask
        {
            get { return extRightDownMask; }
            set { extRightDownMask = value; }
        }

        /// <summary>
        /// gültiger Record in der Datenbank
        /// </summary>
        public bool Valid
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Null and the empty string both mean no record, the same rule as
                // DeviceClass.Valid. A name made only of spaces counts as valid.
                return ((keyboardName != "") && (keyboardName != null));
            }
        }
    }
}
