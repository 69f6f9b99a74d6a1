using System;
using static GARVATRO.Device.Common;
using System.Runtime.InteropServices;

namespace GARVATRO.DeviceList
{
    /// <summary>
    /// Struktur der Geräteklassen
    /// </summary>
    public struct DeviceClass
    {
        internal string name;                   // Geräteklassenname
        /// <summary>
        /// The code also uses 5, which IsCrossErgometerWithInclination, IsErgometer and
        /// IsWheelErgometer test for. Every type check below compares these raw numbers.
        /// </summary>
        internal int devType;                   // 1 = Cross-Ergometer, 2 = Ergometer, 3 = Ruderergometer, 4 = Laufband
        internal string dirName;                // Name der Firmwareverzeichnisse (z.B. LBs = Laufbandstationär)
        internal int langIndex;                 // Index für Uebersetzungen in der Ressourcen-Datei
        internal double normSpeed60RPM;         // Normgeschwindigkeit bei 60 U/Min in km/h.
        internal double powerFactor;            // Korrekturfaktor für den Antriebs-KJ bei Cross-Maschinen (falls Pulssensorkorrekturen nicht aktiv)
        internal double minValue;               // kleinster Wert, der im Vorbereitungsdialog einstellbar ist (Leistung, Geschwindigkeit, Steigung)
        internal double maxValue;               // größter Wert, der im Vorbereitungsdialog einstellbar ist (Leistung, Geschwindigkeit, Steigung)
        internal double divisor;                // Faktor für die Anzeigeminima und maxima. Wird nur beim Laufband benötigt (DivisorGeschwindigkeit)
        internal int stepWidth;                 // Metrik der einstellbaren Schritte (Leistung, Geschwindigkeit, Steigung)
        internal double minInclination;         // kleinste einstellbare Steigung
        internal double maxInclination;         // größte einstellbar Steigung

        /// <summary>
        /// Name der Geräteklasse (eindeutig)
        /// </summary>
        public string Name
        {
            get { return name; }
            internal set { name = value; }
        }

        /// <summary>
        /// Gerätetyp (Integer)
        /// </summary>
        public int DeviceTypeInt
        {
            get { return devType; }
            internal set { devType = value; }
        }

        /// <summary>
        /// Gerätetyp (Enum)
        /// </summary>
        public DeviceType DeviceTypeEnum
        {
            // The cast never validates. A devType with no matching DeviceType member comes back as
            // that plain number.
            get { return (DeviceType)devType; }
        }

        /// <summary>
        /// Datei- und Verzeichnisname
        /// </summary>
        public string DirectoryName
        {
            get { return dirName; }
            internal set { dirName = value; }
        }

        /// <summary>
        /// Index für Übersetzungen
        /// </summary>
        public int LanguageIndex
        {
            get { return langIndex; }
            internal set { langIndex = value; }
        }

        /// <summary>
        /// Normgeschwindigkeit bei 60 U/min in km/h
        /// </summary>
        public double NormSpeed60RPM
        {
            get { return normSpeed60RPM; }
            internal set { normSpeed60RPM = value; }
        }

        /// <summary>
        /// Korrekturfaktor für den Antriebs-KJ bei Cross-Maschinen.
        /// Wird nicht benutzt, wenn Pulssensorkorrekturen für den Kalorienverbrauch aktiviert sind.
        /// </summary>
        public double PowerFactor
        {
            get { return powerFactor; }
            internal set { powerFactor = value; }
        }

        /// <summary>
        /// kleinster Wert, der im Vorbereitungsdialog einstellbar ist (Leistung, Geschwindigkeit, Steigung)
        /// </summary>
        public double MinValue
        {
            get { return minValue; }
            internal set { minValue = value; }
        }

        /// <summary>
        /// größter Wert, der im Vorbereitungsdialog einstellbar ist (Leistung, Geschwindigkeit, Steigung)
        /// </summary>
        public double MaxValue
        {
            get { return maxValue; }
            internal set { maxValue = value; }
        }

        /// <summary>
        /// Schrittweite (Leistung, Geschwindigkeit, Steigung)
        /// </summary>
        public int StepWidth
        {
            get { return stepWidth; }
            internal set { stepWidth = value; }
        }

        /// <summary>
        /// minimale einstellbare Steigung
        /// </summary>
        public double MinInclination
        {
            get { return minInclination; }
            internal set { minInclination = value; }
        }

        /// <summary>
        /// maximale einstellbare Steigung
        /// </summary>
        public double MaxInclination
        {
            get { return maxInclination; }
            internal set { maxInclination = value; }
        }

        /// <summary>
        /// Beschreibung des Gerätetyps
        /// </summary>
        public string Description
        {
            get
            {
                // Null and empty names, and names with no known prefix, all give "Unbekannt".
                // devType plays no part in this property.
                if (this.name == null) return "Unbekannt";
                // Prefixes are matched with case and the first match wins. "CRV" must stay before
                // "CR": every CRV name also starts with CR and would otherwise be reported as a
                // plain cross-ergometer.
                if (this.name.StartsWith("DEMO"))
                {
                    return "DEMO";
                }
                if (this.name.StartsWith("ER"))
                {
                    return "Rad-Ergometer";
                }
                if (this.name.StartsWith("CRV"))
                {
                    return "Cross-Ergometer mit Höhenverstellung";
                }
                if (this.name.StartsWith("CR"))
                {
                    return "Cross-Ergometer";
                }
                if (this.name.StartsWith("LB"))
                {
                    return "Laufband";
                }
                if (this.name.StartsWith("RUDER"))
                {
                    return "Ruder-Ergometer";
                }
                if (this.name.StartsWith("TRAINER"))
                {
                    return "Heimtrainer";
                }
                return "Unbekannt";
            }
        }

        /// <summary>
        /// Divisor (Laufband)
        /// </summary>
        public double Divisor
        {
            get
            {
                // Derived from devType alone. A treadmill (type 4) gets 10 and every other type
                // gets 1.
                if (devType == 4) return 10;
                else return 1;
            }
        }

        /// <summary>
        /// gültiger Record in der Datenbank
        /// </summary>
        public bool Valid
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Both null and the empty string mean no record. A name made only of spaces still
                // counts as valid.
                return ((name != "") && (name != null));
            }
        }

        /// <summary>
        /// Cross-Ergometer?
        /// </summary>
        public bool IsCrossErgometer
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Type 5 always counts. Any other type also counts when its name starts with "cr"
                // in any case, so "CRV1" with devType 2 is a cross-ergometer. Unlike Description,
                // this test ignores case. The length check keeps Substring from throwing on names
                // shorter than two characters.
                if ((devType == 5) || ((name != null) && (name.Length >= 2) && (name.Substring(0, 2).ToLower() == "cr"))) return true;
                else return false;
            }
        }

        /// <summary>
        /// klassischer Ergometer?
        /// </summary>
        public bool IsErgometer
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Only types 2 and 5 count. Type 1 does not count here.
                switch (devType)
                {
                    case 2:
                    case 5:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Cross-Ergometer mit versenkbarem Pedal?
        /// </summary>
        public bool IsCrossErgometerWithInclination
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (devType == 5);
            }
        }

        /// <summary>
        /// Weder Laufband, noch Ruderjojo?
        /// </summary>
        public bool IsWheelErgometer
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // For type 5, IsCrossErgometer is always true, so this always returns false. In
                // effect only type 2 qualifies, and only when the name does not start with "cr":
                // "ER100" gives true, "CR100" gives false.
                switch (devType)
                {
                    case 2:
                    case 5:
                        return IsCrossErgometer == false;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Ruderjojo?
        /// </summary>
        public bool IsRower
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (devType == 3);
            }
        }

        /// <summary>
        /// Laufband?
        /// </summary>
        public bool IsTreadmill
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (devType == 4);
            }
        }
    }
}
