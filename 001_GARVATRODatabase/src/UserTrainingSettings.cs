using System;
using System.Data.SQLite;
using System.Globalization;
using System.Xml;
using PELLERIX.Common;
using PELLERIX.Binary;

namespace GARVATRO.Database
{
    /// <summary>
    /// <para>Description: Information about user training parameter settings</para>
    /// </summary>
    public class UserTrainingSettings
    {
        public void toXml(XmlElement targetElement, XmlDocument refDocument)
        {
            // The "." separator is applied only to the double values; the integers and booleans
            // use default formatting.
            NumberFormatInfo ni = new NumberFormatInfo();
            ni.NumberDecimalSeparator = ".";

            Helper.addElement(refDocument, targetElement, "MaxPulseOn", this._maxPulseOn.ToString());
            Helper.addElement(refDocument, targetElement, "MaxPulseValue", this._maxPulseValue.ToString());
            Helper.addElement(refDocument, targetElement, "TargetDurationOn", this._targetDurationOn.ToString());
            Helper.addElement(refDocument, targetElement, "TargetDuration", this._targetDuration.ToString());
            Helper.addElement(refDocument, targetElement, "TargetDistanceOn", this._targetDistanceOn.ToString());
            Helper.addElement(refDocument, targetElement, "TargetDistance", this._targetDistance.ToString(ni));
            Helper.addElement(refDocument, targetElement, "TargetEnergyOn", this._targetEnergyOn.ToString());
            Helper.addElement(refDocument, targetElement, "TargetEnergy", this._targetEnergy.ToString());
            Helper.addElement(refDocument, targetElement, "TargetPulseValue", this._targetPulseValue.ToString());
            Helper.addElement(refDocument, targetElement, "ShowTargetPulseArea", this._showTargetPulseArea.ToString());
            Helper.addElement(refDocument, targetElement, "MaxTargetPulse", this._maxTargetPulse.ToString());
            Helper.addElement(refDocument, targetElement, "MinTargetPulse", this._minTargetPulse.ToString());
            Helper.addElement(refDocument, targetElement, "ShowTargetRPMArea", this._showTargetRPMArea.ToString());
            Helper.addElement(refDocument, targetElement, "MaxTargetRPM", this._maxTargetRPM.ToString());
            Helper.addElement(refDocument, targetElement, "MinTargetRPM", this._minTargetRPM.ToString());
            Helper.addElement(refDocument, targetElement, "CoolDownTarget", this._coolDownTarget.ToString());
            Helper.addElement(refDocument, targetElement, "PlayMaxPulseSound", this._playMaxPulseSound.ToString());
            // The sound file name is written as is, so a null value reaches addElement unchanged.
            Helper.addElement(refDocument, targetElement, "MaxPulseSoundFile", this._maxPulseSoundFile);
            Helper.addElement(refDocument, targetElement, "StartPower", this._startPower.ToString());
            Helper.addElement(refDocument, targetElement, "StartSpeed", this._startSpeed.ToString(ni));
            Helper.addElement(refDocument, targetElement, "StartBrakeLevel", this._startBrakeLevel.ToString());
            Helper.addElement(refDocument, targetElement, "MaxSpeed", this._maxSpeed.ToString(ni));
            Helper.addElement(refDocument, targetElement, "MaxPitch", this._maxPitch.ToString(ni));
            Helper.addElement(refDocument, targetElement, "ShowPulseZones", this._showPulseZones.ToString());
            Helper.addElement(refDocument, targetElement, "RecoveryAfterTraining", this._recoveryAfterTraining.ToString());
        }
        /// <summary>
        /// Boolean, integer and double fields are each read through their own typed helper; a parse
        /// rule for missing elements belongs to Helper.
        /// </summary>
        public void fromXML(XmlElement element)
        {
            _maxPulseOn = Helper.getElementBoolValue(element, "MaxPulseOn");
            _targetDurationOn = Helper.getElementBoolValue(element, "TargetDurationOn");
            _targetDistanceOn = Helper.getElementBoolValue(element, "TargetDistanceOn");
            _targetEnergyOn = Helper.getElementBoolValue(element, "TargetEnergyOn");
            _showTargetPulseArea = Helper.getElementBoolValue(element, "ShowTargetPulseArea");
            _showTargetRPMArea = Helper.getElementBoolValue(element, "ShowTargetRPMArea");
            _playMaxPulseSound = Helper.getElementBoolValue(element, "PlayMaxPulseSound");
            _showPulseZones = Helper.getElementBoolValue(element, "ShowPulseZones");

            _maxPulseValue = Helper.getElementIntValue(element, "MaxPulseValue");
            _targetDuration = Helper.getElementIntValue(element, "TargetDuration");
            _targetEnergy = Helper.getElementIntValue(element, "TargetEnergy");
            _targetPulseValue = Helper.getElementIntValue(element, "TargetPulseValue");
            _maxTargetPulse = Helper.getElementIntValue(element, "MaxTargetPulse");
            _minTargetPulse = Helper.getElementIntValue(element, "MinTargetPulse");
            _maxTargetRPM = Helper.getElementIntValue(element, "MaxTargetRPM");
            _minTargetRPM = Helper.getElementIntValue(element, "MinTargetRPM");
            _coolDownTarget = Helper.getElementIntValue(element, "CoolDownTarget");
            _startPower = Helper.getElementIntValue(element, "StartPower");
            _startBrakeLevel = Helper.getElementIntValue(element, "StartBrakeLevel");

            _targetDistance = Helper.getElementDoubleValue(element, "TargetDistance");
            _startSpeed = Helper.getElementDoubleValue(element, "StartSpeed");
            _maxSpeed = Helper.getElementDoubleValue(element, "MaxSpeed");
            _maxPitch = Helper.getElementDoubleValue(element, "MaxPitch");

            _maxPulseSoundFile = Helper.getElementValue(element, "MaxPulseSoundFile");
            // RecoveryAfterTraining is read last, although it is written before StartPower; XML
            // reads by name, so order does not matter here.
            _recoveryAfterTraining = Helper.getElementBoolValue(element, "RecoveryAfterTraining");
        }

        #region Constructor

        public UserTrainingSettings()
        {
            // An ID of -1 makes Valid false until the record is given a database ID.
            this._id = -1;
            // No sound file chosen: stored as an empty text, never NULL.
            this._maxPulseSoundFile = "";
        }
        #endregion


        /// <summary>
        /// The write order below is the binary layout and must stay in step with the reads in
        /// fromBinary.
        /// </summary>
        public BinMsgIOV2 toBinary()
        {
            BinMsgIOV2 msg = new BinMsgIOV2();
            msg.initWriter();
            msg.writeMessageType((short)Enums.MESSAGE_TYPE.TrainingSettingsParameter);
            // The version number written here tells fromBinary which trailing fields, such as
            // StartBrakeLevel, are present.
            msg.writeShortValue(Common.BinaryExportVersion);
            msg.writeBoolValue(_maxPulseOn);                                                                // MaxPulseOn
            msg.writeIntValue(_maxPulseValue);                                                              // MaxPulseValue
            msg.writeBoolValue(_targetDurationOn);                                                          // TargetDurationOn
            msg.writeIntValue(_targetDuration);                                                             // TargetDuration
            msg.writeBoolValue(_targetDistanceOn);                                                          // TargetDistanceOn
            // The double values are narrowed to float for the message, so small precision loss is
            // possible on import.
            msg.writeFloatValue((float)_targetDistance);                                                    // TargetDistance
            msg.writeBoolValue(_targetEnergyOn);                                                            // TargetEnergyOn
            msg.writeIntValue(_targetEnergy);                                                               // TargetEnergy
            msg.writeIntValue(_targetPulseValue);                                                           // TargetPulseValue
            msg.writeBoolValue(_showTargetPulseArea);                                                       // ShowTargetPulseArea
            msg.writeIntValue(_maxTargetPulse);                                                             // MaxTargetPulse
            msg.writeIntValue(_minTargetPulse);                                                             // MinTargetPulse
            msg.writeBoolValue(_showTargetRPMArea);                                                         // ShowTargetRPMArea
            msg.writeIntValue(_maxTargetRPM);                                                               // MaxTargetRPM
            msg.writeIntValue(_minTargetRPM);                                                               // MinTargetRPM
            msg.writeIntValue(_coolDownTarget);                                                             // CoolDownTarget
            msg.writeBoolValue(_playMaxPulseSound);                                                         // PlayMaxPulseSound
            msg.writeStringValue(_maxPulseSoundFile);                                                       // MaxPulseSoundFile
            msg.writeIntValue(_startPower);                                                                 // StartPower
            msg.writeFloatValue((float)_startSpeed);                                                        // StartSpeed
            msg.writeFloatValue((float)_maxSpeed);                                                          // MaxSpeed
            msg.writeFloatValue((float)_maxPitch);                                                          // MaxPitch
            msg.writeBoolValue(_showPulseZones);                                                            // ShowPulseZones
            msg.writeBoolValue(_recoveryAfterTraining);                                                     // RecoveryAfterTraining
            // StartBrakeLevel is written last so that readers of versions 10000 and 10001, which
            // stop before it, can still parse the rest.
            msg.writeIntValue(_startBrakeLevel);                                                            // StartBrakeLevel
            return msg;
        }
        public bool fromBinary(BinMsgIOV2 msg)
        {
            // Rewinding lets the same message be parsed more than once from the type field.
            msg.reset();

            if (msg.getMessageType() == (short)Enums.MESSAGE_TYPE.TrainingSettingsParameter)
            {
                int nVer;
                bool bres = true;

                // The version is kept in nVer because it is needed twice: to accept the message
                // and to decide on the brake level.
                nVer = msg.getShortValue();
                if (nVer >= 10000)
                {
                    _maxPulseOn = msg.getBoolValue();                                                       // MaxPulseOn
                    _maxPulseValue = msg.getIntValue();                                                     // MaxPulseValue
                    _targetDurationOn = msg.getBoolValue();                                                 // TargetDurationOn
                    _targetDuration = msg.getIntValue();                                                    // TargetDuration
                    _targetDistanceOn = msg.getBoolValue();                                                 // TargetDistanceOn
                    _targetDistance = msg.getFloatValue();                                                  // TargetDistance
                    _targetEnergyOn = msg.getBoolValue();                                                   // TargetEnergyOn
                    _targetEnergy = msg.getIntValue();                                                      // TargetEnergy
                    _targetPulseValue = msg.getIntValue();                                                  // TargetPulseValue
                    _showTargetPulseArea = msg.getBoolValue();                                              // ShowTargetPulseArea
                    _maxTargetPulse = msg.getIntValue();                                                    // MaxTargetPulse
                    _minTargetPulse = msg.getIntValue();                                                    // MinTargetPulse
                    _showTargetRPMArea = msg.getBoolValue();                                                // ShowTargetRPMArea
                    _maxTargetRPM = msg.getIntValue();                                                      // MaxTargetRPM
                    _minTargetRPM = msg.getIntValue();                                                      // MinTargetRPM
                    _coolDownTarget = msg.getIntValue();                                                    // CoolDownTarget
                    _playMaxPulseSound = msg.getBoolValue();                                                // PlayMaxPulseSound
                    _maxPulseSoundFile = msg.getStringValue();                                              // MaxPulseSoundFile
                    _startPower = msg.getIntValue();                                                        // StartPower
                    _startSpeed = msg.getFloatValue();                                                      // StartSpeed
                    _maxSpeed = msg.getFloatValue();                                                        // MaxSpeed
                    _maxPitch = msg.getFloatValue();                                                        // MaxPitch
                    _showPulseZones = msg.getBoolValue();                                                   // ShowPulseZones
                    _recoveryAfterTraining = msg.getBoolValue();                                            // RecoveryAfterTraining
                
                    // StartBrakeLevel exists only from version 10002; for older messages the field
                    // keeps its previous value instead of being reset.
                    if (nVer >= 10002)
                    {
                        _startBrakeLevel = msg.getIntValue();                                               // StartBrakeLevel
                    }
                }
                else
                    bres = false;

                return bres;
            }

            return false;
        }

        #region Properties
        /// <summary>
        /// <para>(Integer) ID filed from database, must not to be changed</para>
        /// </summary>
        public int ID
        {
            get { return _id; }
            // The ID and parent ID can only be set inside this assembly, so outside callers cannot
            // change database identity.
            internal set { _id = value; }
        }
        /// <summary>
        /// <para>(Integer) Parent record ID from the database, must not to be changed</para>
        /// </summary>
        public int PID
        {
            get { return _pid; }
            internal set { _pid = value; }
        }
        /// <summary>
        /// <para>(Boolean) Flag if maximum of pulse is active.</para>
        /// </summary>
        public bool MaxPulseOn
        {
            get { return _maxPulseOn; }
            set { _maxPulseOn = value; }
        }
        /// <summary>
        /// <para>Maximum of pulse value</para>
        /// </summary>
        public int MaxPulseValue
        {
            get { return _maxPulseValue; }
            set { _maxPulseValue = value; }
        }
        /// <summary>
        /// <para>(Boolean) Flag if target duration is active.</para>
        /// </summary>
        public bool TargetDurationOn
        {
            get { return _targetDurationOn; }
            set { _targetDurationOn = value; }
        }
        /// <summary>
        /// <para>(Integer) Duration of the training</para>
        /// </summary>
        public int TargetDuration
        {
            get { return _targetDuration; }
            set { _targetDuration = value; }
        }
        /// <summary>
        /// <para>(Boolean) Flag if target distance is active</para>
        /// </summary>
        public bool TargetDistanceOn
        {
            get { return _targetDistanceOn; }
            set { _targetDistanceOn = value; }
        }
        /// <summary>
        /// <para>(Double) Distance of the training</para>
        /// </summary>
        public double TargetDistance
        {
            get { return _targetDistance; }
            set { _targetDistance = value; }
        }
        /// <summary>
        /// <para>(Boolean) Flag if target energy is active</para>
        /// </summary>
        public bool TargetEnergyOn
        {
            get { return _targetEnergyOn; }
            set { _targetEnergyOn = value; }
        }
        /// <summary>
        /// <para>(Integer) Target energy</para>
        /// </summary>
        public int TargetEnergy
        {
            get { return _targetEnergy; }
            set { _targetEnergy = value; }
        }
        /// <summary>
        /// <para>(Integer) Target pulse</para>
        /// </summary>
        public int TargetPulseValue
        {
            get { return _targetPulseValue; }
            set { _targetPulseValue = value; }
        }
        /// <summary>
        /// <para>(Boolean) Flag if Target Pulse area is visible</para>
        /// </summary>
        public bool ShowTargetPulseArea
        {
            get { return _showTargetPulseArea; }
            set { _showTargetPulseArea = value; }
        }
        /// <summary>
        /// <para>(Integer)  maximal target pulse value</para>
        /// </summary>
        public int MaxTargetPulse
        {
            get { return _maxTargetPulse; }
            set { _maxTargetPulse = value; }
        }
        /// <summary>
        /// <para>(Integer)  minimal target pulse value</para>
        /// </summary>
        public int MinTargetPulse
        {
            get { return _minTargetPulse; }
            set { _minTargetPulse = value; }
        }
        /// <summary>
        /// <para>(Boolean) Flag if Target RPM area is visible</para>
        /// </summary>
        public bool ShowTargetRPMArea
        {
            get { return _showTargetRPMArea; }
            set { _showTargetRPMArea = value; }
        }
        /// <summary>
        /// <para>(Integer) Maximal target RPM value</para>
        /// </summary>
        public int MaxTargetRPM
        {
            get { return _maxTargetRPM; }
            set { _maxTargetRPM = value; }
        }
        /// <summary>
        /// <para>(Integer) Minimal target RPM value</para>
        /// </summary>
        public int MinTargetRPM
        {
            get { return _minTargetRPM; }
            set { _minTargetRPM = value; }
        }
        /// <summary>
        /// <para>(Integer) Target cool down value</para>
        /// </summary>
        public int CoolDownTarget
        {
            get { return _coolDownTarget; }
            set { _coolDownTarget = value; }
        }
        /// <summary>
        /// <para>(Boolean) Flag if Play maximal pulse sound is Active</para>
        /// </summary>
        public bool PlayMaxPulseSound
        {
            get { return _playMaxPulseSound; }
            set { _playMaxPulseSound = value; }
        }
        /// <summary>
        /// <para>(String) Maximal target pulse sound filename</para>
        /// </summary>
        public string MaxPulseSoundFile
        {
            get { return _maxPulseSoundFile; }
            set { _maxPulseSoundFile = value; }
        }
        /// <summary>
        /// <para>(Integer) Start power value</para>
        /// </summary>
        public int StartPower
        {
            get { return _startPower; }
            set { _startPower = value; }
        }
        /// <summary>
        /// <para>(Double) Start speed value</para>
        /// </summary>
        public double StartSpeed
        {
            get { return _startSpeed; }
            set { _startSpeed = value; }
        }
        /// <summary>
        /// <para>(Integer) Brake level</para>
        /// </summary>
        public int StartBrakeLevel
        {
            get { return _startBrakeLevel; }
            set { _startBrakeLevel = value; }
        }
        /// <summary>
        /// <para>(Double) Maximal spped value</para>
        /// </summary>
        public double MaxSpeed
        {
            get { return _maxSpeed; }
            set { _maxSpeed = value; }
        }
        /// <summary>
        /// <para>(Double) Maximal pitch value</para>
        /// </summary>
        public double MaxPitch
        {
            get { return _maxPitch; }
            set { _maxPitch = value; }
        }
        /// <summary>
        /// <para>(Boolean) Flag if Show pulse zones graph is visible</para>
        /// </summary>
        public bool ShowPulseZones
        {
            get { return _showPulseZones; }
            set { _showPulseZones = value; }
        }

        /// <summary>
        /// <para>(Boolean) Flag if Recovery after training is active</para>
        /// </summary>
        public bool RecoveryAfterTraining
        {
            get { return _recoveryAfterTraining; }
            set { _recoveryAfterTraining = value; }
        }

        /// <summary>
        /// <para>(Boolean) Flag if current instance is valid and initialized from DB e.g.</para>
        /// </summary>
        public bool Valid
        {
            // Only a positive ID counts as valid, so both the constructor default of -1 and an ID
            // of 0 are invalid.
            get { return this._id > 0; }
        }
        #endregion

        #region variables
        private int _id;
        private int _pid;
        private bool _maxPulseOn;
        private int _maxPulseValue;
        private bool _targetDurationOn;
        private int _targetDuration;
        private bool _targetDistanceOn;
        private double _targetDistance;
        private bool _targetEnergyOn;
        private int _targetEnergy;
        private int _targetPulseValue;
        private bool _showTargetPulseArea;
        private int _maxTargetPulse;
        private int _minTargetPulse;
        private bool _showTargetRPMArea;
        private int _maxTargetRPM;
        private int _minTargetRPM;
        private int _coolDownTarget;
        private bool _playMaxPulseSound;
        private string _maxPulseSoundFile;
        private int _startPower;
        private double _startSpeed;
        private int _startBrakeLevel;
        private double _maxSpeed;
        private double _maxPitch;
        private bool _showPulseZones;
        private bool _recoveryAfterTraining;
        #endregion
    }
}
