using System.Runtime.InteropServices;

namespace GARVATRO.DeviceList
{
    /// <summary>
    /// Struktur der Gerätefeatures
    /// </summary>
    public struct DeviceFeatures
    {
        /// <summary>
        /// Twenty independent capability flags. They all default to false, so
        /// default(DeviceFeatures) describes a device with no optional features. Unlike Device,
        /// every flag has a public setter. A value read through Device.FeaturesCS is still a copy,
        /// so setting a flag on it does not reach the device.
        /// </summary>
        bool leadingZero;                   // Leistung und Geschwindigkeit brauchen voranstehende Nullen
        bool secondPortNeeded;              // Zweite Schnittstelle für periphere Tasterpanels benötigt
        bool supportsSemicolon;             // diverse Geräte können auch ohne K-Protokoll)
        bool alternativeSelectionNeeded;    // Gerät kann auch mit ESC-Code geschaltet werden (EXA/HKR201/EXR)
        bool supportsES1AndES2;             // Das Gerät beherrscht auch den ES2
        bool supportsSI4711;                // Das Gerät versteht auch SI (statt ES2)
        bool deviceUserNeeded;              // im CSFit53-Protokoll benötigt das Gerät einen Userkey
        bool killPeaks;                     // Störimpulse werden per Firmware unterdrückt
        bool loadCurrentValuesPossible;     // beim Start im Trainingsmodus müssen die eventuell schon eingestellten Steigungs- und Leistungswerte angezeigt werden
        bool animationSupported;            // Steuerung der EXC über Schaltcodes (anstatt fester Werte für bestimmte Geschwindigkeit)
        bool noZeroOnNoPulse;               // nach zwei Sekunden Pulsausfall werden keine Nullen zum Sicherheitsabschalten angezeigt
        bool recoveryPulseCorrect;          // Ungenauigkeiten bei der Erkennung des Rekonvaleszenzpulses
        bool needsReset;                    // Gerät muss reset-Kommando bekommen
        bool deviceControlPossible;         // Kommunikation kann spontan geschehen
        bool deviceCoursesBinaryFormat;     // Geräte haben einen Filesystem und verständigen sich binär
        bool deviceCoursesXMLFormat;        // Geräte beherrschen den VKI-Standard
        bool fixBaudrate;                   // für die neuen BlueBoards und die Aveo-Konsolen wird die Baudrate als Schreibschutz benutzt
        bool lockButtons;                   // Monstergerät R1000E muss Tasten vor Ende des Countdowns sperren
        bool firmwareUpdate;                // Firmwareupdate möglich
        bool speedOverride;                 // im Training kann die Geschwindigkeit eingestellt werden

        /// <summary>
        /// führende Nullen bei Leistung und Geschwindigkeit anzeigen (Innorace und Hammer)
        /// </summary>
        public bool LeadingZero
        {
            // The U1 attributes on getter and setter pass each flag through interop as a single
            // byte in both directions. Every flag below uses the same pattern, and changing it on
            // one flag alone would break callers that expect the same size for all of them.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return leadingZero; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { leadingZero = value; }
        }

        /// <summary>
        /// Zweite Schnittstelle für Panels vorhanden
        /// </summary>
        public bool SecondPortNeeded
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return secondPortNeeded; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { secondPortNeeded = value; }
        }

        /// <summary>
        /// Schaltbefehle ohne Semikolon nicht unterstützt
        /// </summary>
        public bool SupportsSemicolon
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return supportsSemicolon; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { supportsSemicolon = value; }
        }

        /// <summary>
        /// Schaltung über ESC-Codes
        /// </summary>
        public bool AlternativeSelectionNeeded
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return alternativeSelectionNeeded; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { alternativeSelectionNeeded = value; }
        }

        /// <summary>
        /// Gerät versteht auch normales Schaltprotokoll
        /// </summary>
        public bool SupportsES1AndES2
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return supportsES1AndES2; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { supportsES1AndES2 = value; }
        }

        /// <summary>
        /// Gerät versteht sich auf die SI-Kommandos
        /// </summary>
        public bool SupportsSI4711
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return supportsSI4711; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { supportsSI4711 = value; }
        }

        /// <summary>
        /// Gerät benötigt UserKey, um im CSFit53-Protokoll zu antworten.
        /// </summary>
        public bool DeviceUserNeeded
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return deviceUserNeeded; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { deviceUserNeeded = value; }
        }

        /// <summary>
        /// Störimpulse werden per Firmware entfernt
        /// </summary>
        public bool KillPeaks
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return killPeaks; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { killPeaks = value; }
        }

        /// <summary>
        /// Im Trainingsmodus muss die eingestellte Leistung/Geschwindigkeit eventuell noch eingestellt werden (für modifizierte Heimtrainer)
        /// </summary>
        public bool LoadCurrentValuesPossible
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return loadCurrentValuesPossible; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { loadCurrentValuesPossible = value; }
        }

        /// <summary>
        /// Animation (wird nur für den ErgoManager und den POIWiFi eingestellt, dient bei diesen aber auch als Unterscheidungsmerkmal)
        /// </summary>
        public bool AnimationSupported
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return animationSupported; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { animationSupported = value; }
        }

        /// <summary>
        /// Bei Pulsausfall keine Nullen zum Sicherheitsstopp anzeigen
        /// </summary>
        public bool NoZeroOnNoPulse
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return noZeroOnNoPulse; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { noZeroOnNoPulse = value; }
        }

        /// <summary>
        /// Ungenauigkeiten bei der Erkennung des Rekonvaleszenzpulses ausgleichen
        /// </summary>
        public bool RecoveryPulseCorrect
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return recoveryPulseCorrect; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { recoveryPulseCorrect = value; }
        }

        /// <summary>
        /// muss nach den Kommunikationsaktionen zurückgesetzt werden
        /// </summary>
        public bool NeedsReset
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return needsReset; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { needsReset = value; }
        }

        /// <summary>
        /// Übertragung vom PC zum Gerät (markiert BlueBoard-Hardwarebedarf)
        /// </summary>
        public bool DeviceControlPossible
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return deviceControlPossible; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { deviceControlPossible = value; }
        }

        /// <summary>
        /// Dateisystem auf dem Gerät unterstützt Binärformat
        /// </summary>
        public bool DeviceCoursesBinaryFormat
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return deviceCoursesBinaryFormat; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { deviceCoursesBinaryFormat = value; }
        }

        /// <summary>
        /// Dateisystem auf dem Gerät unterstützt VKI-XML-Format
        /// </summary>
        public bool DeviceCoursesXMLFormat
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return deviceCoursesXMLFormat; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { deviceCoursesXMLFormat = value; }
        }

        /// <summary>
        /// Baudrate bei neueren Aveo/BlueBoard-Geräten wird als Schreibschutz benutzt
        /// </summary>
        public bool FixBaudrate
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return fixBaudrate; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { fixBaudrate = value; }
        }

        /// <summary>
        /// R1000E möchte in den ersten Sekunden des Countdowns gesperrt werden
        /// </summary>
        public bool LockButtons
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return lockButtons; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { lockButtons = value; }
        }

        /// <summary>
        /// Firmwareupdate möglich
        /// </summary>
        public bool FirmwareUpdate
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return firmwareUpdate; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { firmwareUpdate = value; }
        }

        /// <summary>
        /// Geschwindigkeit kann im Training eingestellt werden
        /// </summary>
        public bool SpeedOverride
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return speedOverride; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { speedOverride = value; }
        }
    }
}
