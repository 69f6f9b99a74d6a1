using System.Runtime.InteropServices;

namespace GARVATRO.DeviceList
{
    /// <summary>
    /// Catalog record for one device. Outside this assembly it is read-only, because every setter
    /// is internal. default(Device) has ID 0 and so reports Valid as false.
    /// </summary>
    public struct Device
    {
        internal int deviceID;          // eindeutwertiger Schlüssel
        internal string className;      // Schlüssel in die Klassentabelle
        internal string deviceName;     // Gerätename (eindeutig)
        internal string keyboardName;   // Schlüssel in die Tastaturtabelle
        internal string rsID;           // Watch-Template-Schlüssel im Code
        internal int minVE;             // Minimale HF
        internal int maxVE;             // Maximale HF
        internal int ca;                // Definierter Caloriensatz für die Geräteeichung
        internal double kjFactor;       // Korrekturfaktor für den Antriebs-KJ bei Cross-Maschinen (falls Pulssensorkorrekturen nicht aktiv)
        internal string info;           // Info
        internal int waitAfterRS;       // für den alten R1000, der in diesem (hoffentlichen) Ausnahmefall ab und zu mal eine RS-Antwort schuldig bleibt
        internal int baudrate;          // Baudrate der seriellen Schnittstelle
        /// <summary>
        /// FeaturesCS has no setter, so only code in this assembly can assign this field.
        /// FeaturesCS returns a copy of the struct, so changing a flag on that copy never changes
        /// this device.
        /// </summary>
        internal DeviceFeatures features;

        /// <summary>
        /// ID (eindeutig) im Gerätekatalog
        /// </summary>
        public int DeviceID
        {
            get { return deviceID; }
            internal set { deviceID = value; }
        }

        /// <summary>
        /// Name der zugehörigen Geräteklasse
        /// </summary>
        public string ClassName
        {
            get { return className; }
            internal set { className = value; }
        }

        /// <summary>
        /// Name des Keyboards
        /// </summary>
        public string KeyboardName
        {
            get { return keyboardName; }
            internal set { keyboardName = value; }
        }

        /// <summary>
        /// Geräte-Name (Anzeige, eindeutig)
        /// </summary>
        public string DeviceName
        {
            get { return deviceName; }
            internal set { deviceName = value; }
        }

        /// <summary>
        /// Schlüssel für Auswahl automatischer Maschinencodes,  z.B. Hammer3000
        /// </summary>
        public string RSID
        {
            get { return rsID; }
            internal set { rsID = value; }
        }

        /// <summary>
        /// kleinste Pulsschwelle für automatische Übernahme von Pulswerten
        /// </summary>
        public int MinVE
        {
            get { return minVE; }
            internal set { minVE = value; }
        }

        /// <summary>
        /// größte Pulsschwelle für automatische Übernahme von Pulswerten
        /// </summary>
        public int MaxVE
        {
            get { return maxVE; }
            internal set { maxVE = value; }
        }

        /// <summary>
        /// Cal-Geräteeichung zur Last-KJ-Umrechnung bei Rad- oder Rudergeräten
        /// </summary>
        public int CA
        {
            get { return ca; }
            internal set { ca = value; }
        }

        /// <summary>
        /// Faktor zur Berechnung der Antriebskalorien bei Rad- oder Rudergeräten bei ausgeschalteter
        /// Pulssensorkorrektur
        /// </summary>
        public double KJFactor
        {
            get { return kjFactor; }
            internal set { kjFactor = value; }
        }

        /// <summary>
        /// Textfeld (Anmerkungen)
        /// </summary>
        public string Info
        {
            get { return info; }
            internal set { info = value; }
        }

        /// <summary>
        /// Pause in Millisekunden nach RS-Reset
        /// </summary>
        public int WaitAfterRS
        {
            get { return waitAfterRS; }
            internal set { waitAfterRS = value; }
        }

        /// <summary>
        /// Baudrate bei spezieller Firmware
        /// </summary>
        public int Baudrate
        {
            get { return baudrate; }
            internal set { baudrate = value; }
        }

        /// <summary>
        /// Features 
        /// </summary>
        public DeviceFeatures FeaturesCS
        {
            get { return features; }
        }

        /// <summary>
        /// gültiger Record in der Datenbank
        /// </summary>
        public bool Valid
        {
            // U1 makes interop callers receive the result as a one-byte boolean instead of the
            // default four-byte one.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Only positive IDs count. Zero, which is the default, and negative IDs both mean
                // no record.
                return (deviceID > 0);
            }
        }
    }
}
