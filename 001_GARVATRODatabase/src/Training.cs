/*
 * Stores one training session and moves it between a SQLite database, an XML element and a nested
 * binary message. Header values live in fields, while data points, continue markers, cool-down
 * values, the notice and the IPN result are read and written through the DB object em, keyed by
 * the row ID fid. fromXML writes everything to the database as it parses, whereas fromBinary only
 * fills in-memory lists that importTraining then merges into the stored rows. Both fromXML and
 * importTraining block until em reports no queued work. toXml and toBinary read the child rows
 * back from the database, so they export what is stored for fid, not those in-memory lists.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Xml;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Globalization;

namespace GARVATRO.Database
{
    /// <summary>
    /// A training whose ID fid is -1 until em.newTraining stores it. Valid, the == operators, the
    /// child-row getters and update all key on that ID. Most setters change only fields, so changes
    /// reach the database through update or through the em calls that take this object; Notice is
    /// the exception and writes at once.
    /// </summary>
    public class Training : QueueObject
    {
        /// <summary>
        /// Copies the header fields and the cached statistics from another training. It does not
        /// copy em, the notice, the IPN result, the race database ID, the course cache or the
        /// imported lists; each constructor that calls it either sets those itself or leaves them
        /// at their defaults.
        /// </summary>
        private void copyFrom(Training training)
        {
            this.statsLoaded = training.statsLoaded;
            this.stats = training.stats;
            this.fcreated = training.fcreated;
            this.fcreatedUTC = training.fcreatedUTC;
            this.fdistance = training.fdistance;
            this.fduration = training.fduration;
            this.fenergyuse = training.fenergyuse;
            this.fstrokes = training.fstrokes;
            this.fid = training.fid;
            this.fguid = training.fguid;
            this.fsyncVersion = training.fsyncVersion;
            this.fname = training.fname;
            this.pid = training.pid;
            this.fdeviceid = training.fdeviceid;
            this.fcourseid = training.fcourseid;
            this.fcourseType = training.fcourseType;
            this.withPWC = training.withPWC;
            this.stepHeight = training.stepHeight;
            this.stepWidth = training.stepWidth;
            this.targetPulse = training.targetPulse;
            this.maxPulse = training.maxPulse;
            this.resultMode = training.resultMode;
            this.pwcResult = training.pwcResult;
            this.userWeight = training.userWeight;
            this.userAge = training.userAge;
            this.realCalc = training.realCalc;
            this.powerFactor = training.powerFactor;
            this.useGeoCoord = training.useGeoCoord;
            this.fgearSet = training.fgearSet;
            this.useAutoPower = training.useAutoPower;
            this.fRecAvail = training.fRecAvail;
            this.fRecNote = training.fRecNote;
            this.fRecStart = training.fRecStart;
            this.fRecEnd = training.fRecEnd;
            this.fRecDiff = training.fRecDiff;
            this.fstartPosition = training.fstartPosition;
            this.ftargetPosition = training.ftargetPosition;
            this.withIPN = training.withIPN;
            this._softwareVersion = training._softwareVersion;
            this.fuploadedToKettFit = training.fuploadedToKettFit;
            this.fdeviceKI = training.fdeviceKI;
            this.fdeviceCA = training.fdeviceCA;
            this.fdeviceSN = training.fdeviceSN;
            this.fdeviceVE = training.fdeviceVE;
        }

        #region TRAINING MAIN OBJECTS
        /// <summary>
        /// Copy bound to another database. It throws when Common.Initialized is false, as every
        /// constructor here does. The header is taken over, fid included, while the notice starts
        /// as a new empty object and a new IPN result bound to database replaces the source's.
        /// </summary>
        public Training(Training training, DB database)
            : base(database)
        {
            if (!Common.Initialized)
            {
                throw new Exception("NOT INITIALIZED!");
            }
            this.em = database;
            // The source's fid is kept, so this copy points at the same row number in the target
            // database until it is stored again or its ID is changed.
            this.copyFrom(training);
            this.fnotice = new TrainingNotice();
            // The IPN result is bound to the other database and read from it by loadIPN.
            this.fipn = new IPNTestResult(database);
            this._raceDatabaseID = training._raceDatabaseID;
        }

        /// <summary>
        /// Copy on the same database. Unlike the constructor above, it shares the source's IPN
        /// result object, so a change made through one training's IPN shows in the other.
        /// </summary>
        public Training(Training training)
            : base(training.em)
        {
            if (!Common.Initialized)
            {
                throw new Exception("NOT INITIALIZED!");
            }
            this.em = training.em;
            this.copyFrom(training);
            this.fnotice = new TrainingNotice();
            this.fipn = training.fipn;
            this._raceDatabaseID = training._raceDatabaseID;
        }

        /// <summary>
        /// New, unstored training: fid and pid are -1, a fresh GUID is made, and the course type
        /// defaults to fitness with the gsRennrad gear set. Start and target positions are -1,
        /// which ContinueDistance treats as having no start offset.
        /// </summary>
        public Training(DB database)
            : base(database)
        {
            if (!Common.Initialized)
            {
                throw new Exception("NOT INITIALIZED!");
            }
            fid = -1;
            // Each new training gets its own GUID, which both exports carry and update writes back
            // to the row.
            fguid = System.Guid.NewGuid().ToString();
            fsyncVersion = 0;
            fdistance = 0.0;
            fduration = 0;
            fenergyuse = 0.0;
            fstrokes = 0;
            pid = -1;
            fdeviceid = -1;
            fcourseType = Common.CourseType.ctFitness;
            withPWC = false;
            stepHeight = 0; stepWidth = 0; targetPulse = 0; maxPulse = 0;
            resultMode = Common.PWCResultMode.rm130;
            pwcResult = 0.0; userAge = 0; userWeight = 0.0;
            fRecAvail = false; fRecNote = 0.0; fRecStart = 0; fRecEnd = 0;
            fRecDiff = 0;
            realCalc = false; useAutoPower = false; powerFactor = 20;
            statsLoaded = false;
            useGeoCoord = true;
            fstartPosition = -1; ftargetPosition = -1;
            fnotice = new TrainingNotice();
            ftrack = null;
            fgearSet = Common.GearSet.gsRennrad;
            fipn = new IPNTestResult(this.em);
            withIPN = false;
            _softwareVersion = 2040;
            fuploadedToKettFit = false;
            fdeviceKI = "";
            fdeviceCA = "";
            fdeviceSN = "";
            fdeviceVE = 0;
        }

        /// <summary>
        /// Same defaults as the constructor above, but no database is given and the IPN result is
        /// created unbound; fromBinary builds its child objects in this unbound way too.
        /// </summary>
        public Training()
        {
            if (!Common.Initialized)
            {
                throw new Exception("NOT INITIALIZED!");
            }
            fid = -1;
            fguid = System.Guid.NewGuid().ToString();
            fsyncVersion = 0;
            fdistance = 0.0;
            fduration = 0;
            fenergyuse = 0.0;
            fstrokes = 0;
            pid = -1;
            fdeviceid = -1;
            fcourseType = Common.CourseType.ctFitness;
            withPWC = false;
            ftrack = null;
            stepHeight = 0; stepWidth = 0; targetPulse = 0; maxPulse = 0;
            resultMode = Common.PWCResultMode.rm130;
            pwcResult = 0.0; userAge = 0; userWeight = 0.0;
            fRecAvail = false; fRecNote = 0.0; fRecStart = 0; fRecEnd = 0;
            fRecDiff = 0;
            realCalc = false; useAutoPower = false; powerFactor = 20;
            statsLoaded = false;
            useGeoCoord = true;
            fstartPosition = -1; ftargetPosition = -1;
            fnotice = new TrainingNotice();
            fgearSet = Common.GearSet.gsRennrad;
            fipn = new IPNTestResult();
            withIPN = false;
            _softwareVersion = 2040;
            fuploadedToKettFit = false;
            fdeviceKI = "";
            fdeviceCA = "";
            fdeviceSN = "";
            fdeviceVE = 0;
        }
        #endregion

        #region XML
        /// <summary>
        /// Writes the header as child elements of targetElement, then one element each per stored
        /// data point, continue marker and cool-down value, then the IPN result. With minimizeData,
        /// groups whose flag is off are left out, as are empty device strings and a zero DeviceVE.
        /// fromXML reads every element name used here, so a renamed element must be renamed there
        /// as well.
        /// </summary>
        public void toXml(XmlElement targetElement, XmlDocument refDocument, [MarshalAs(UnmanagedType.U1)] bool minimizeData)
        {
            // A fresh NumberFormatInfo keeps '.' as the decimal separator whatever the current
            // culture, so 12.5 never comes out as 12,5. For booleans the provider has no effect
            // and they are written as True or False.
            NumberFormatInfo provider = new NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";

            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "GUID", fguid);
            // Dates use a fixed invariant pattern so that fromXML, which parses with the invariant
            // culture, can read them back.
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "Created", fcreated.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "CreatedUTC", fcreatedUTC.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "Distance", (fdistance).ToString(provider));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "Duration", (fduration).ToString(provider));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "EnergyUse", (fenergyuse).ToString(provider));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "Strokes", (fstrokes).ToString(provider));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "Name", fname);
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "DeviceID", (fdeviceid).ToString(provider));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "CourseID", fcourseid);
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "CourseType", ((int)fcourseType).ToString(provider));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "WithPWC", (withPWC).ToString(provider));
            // The PWC group is written only when minimizing is off or PWC was done. The WithPWC
            // flag itself is always written, so a reader can tell whether the group applies.
            if ((!minimizeData) || (this.withPWC))
            {
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "StepHeight", (stepHeight).ToString(provider));
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "StepWidth", (stepWidth).ToString(provider));
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "TargetPulse", (targetPulse).ToString(provider));
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "MaxPulse", (maxPulse).ToString(provider));
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "ResultMode", ((int)resultMode).ToString(provider));
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "PWCResult", (pwcResult).ToString(provider));
            }
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "UserWeight", (userWeight).ToString(provider));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "UserAge", (userAge).ToString(provider));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "RecoveryAvailable", (fRecAvail).ToString(provider));
            // Recovery values follow the same pattern, gated by RecoveryAvailable, which is always
            // written.
            if ((!minimizeData) || (this.fRecAvail))
            {
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "RecoveryStartPulse", (fRecStart).ToString(provider));
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "RecoveryEndPulse", (fRecEnd).ToString(provider));
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "RecoveryDifference", (fRecDiff).ToString(provider));
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "RecoveryNote", (fRecNote).ToString(provider));
            }
            // These calculation settings are only needed for the two height-profile course types.
            // In minimized output other course types omit them, and fromXML then falls back to the
            // helper defaults, which for realisticCalculation is the true passed there.
            if ((!minimizeData) || (this.CourseType == Common.CourseType.ctHeightProfile) || (this.CourseType == Common.CourseType.ctHeightProfile2))
            {
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "realisticCalculation", (this.realCalc).ToString(provider));
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "PowerFactor", this.PowerFactor.ToString(provider));
            }
            if (!minimizeData)
            {
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "UseGeoCoord", (this.UseGeoCoord).ToString(provider));
            }
            if ((!minimizeData) || (this.CourseType == Common.CourseType.ctHeightProfile) || (this.CourseType == Common.CourseType.ctHeightProfile2))
            {
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "GearSet", ((int)this.GearSet).ToString(provider));
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "UseAutoPower", (this.UseAutoPower).ToString(provider));
            }
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "RaceDatabaseID", this._raceDatabaseID.ToString());
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "Notice", this.Notice);
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "StartPosition", (this.StartPosition).ToString(provider));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "TargetPosition", (this.TargetPosition).ToString(provider));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "WithIPN", (this.WithIPN).ToString(provider));
            PELLERIX.Common.Helper.addElement(refDocument, targetElement, "SoftwareVersion", this.SoftwareVersion.ToString());
            if (!minimizeData)
            {
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "UploadedToKettFit", this.fuploadedToKettFit.ToString());
            }
            // Device strings are compared with the empty string the constructors set, and in
            // minimized output empty ones are skipped.
            if ((!minimizeData) || (this.fdeviceKI != ""))
            {
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "DeviceKI", this.fdeviceKI);
            }
            if ((!minimizeData) || (this.fdeviceCA != ""))
            {
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "DeviceCA", this.fdeviceCA);
            }
            if ((!minimizeData) || (this.fdeviceSN != ""))
            {
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "DeviceSN", this.fdeviceSN);
            }
            if ((!minimizeData) || (this.fdeviceVE != 0))
            {
                PELLERIX.Common.Helper.addElement(refDocument, targetElement, "DeviceVE", this.fdeviceVE.ToString());
            }

            // Child rows come from the database by fid through getPoints, getContinues and
            // getCoolDownValues, not from the lists filled by fromBinary, so only what em returns
            // for fid is exported.
            List<TrainingData> points = this.getPoints();
            for (int i = 0; i < points.Count; i++)
            {
                XmlElement pointEle = refDocument.CreateElement("TrainingData");
                // minimizeData is passed on so that each point can shorten itself the same way.
                points[i].toXml(pointEle, refDocument, minimizeData);
                targetElement.AppendChild(pointEle);
            }
            List<ContinuedTraining> conts = this.getContinues();
            for (int i = 0; i < conts.Count; i++)
            {
                XmlElement pointEle = refDocument.CreateElement("ContinuedTraining");
                conts[i].toXml(pointEle, refDocument);
                targetElement.AppendChild(pointEle);
            }
            List<TrainingCoolDown> cds = this.getCoolDownValues();
            for (int i = 0; i < cds.Count; i++)
            {
                XmlElement cdEle = refDocument.CreateElement("CoolDown");
                cds[i].toXml(cdEle, refDocument);
                targetElement.AppendChild(cdEle);
            }
            if (this.withIPN)
            {
                // As in toBinary: the result is read from the database, so the export carries
                // what is stored.
                this.loadIPN();
                XmlElement ipnEle = refDocument.CreateElement("IPN");
                this.IPN.toXml(ipnEle, refDocument);
                targetElement.AppendChild(ipnEle);
            }
        }

        /// <summary>
        /// Full export, with every header element written.
        /// </summary>
        public void toXml(XmlElement targetElement, XmlDocument refDocument)
        {
            this.toXml(targetElement, refDocument, false);
        }

        /// <summary>
        /// Reads the header written by toXml and creates a new database row through import. It then
        /// stores the notice, data points, continue markers, cool-down values and IPN result under
        /// the new fid, and waits until em's queue is drained before returning. The XML carries no
        /// owner, so ParentID must already name the user the training belongs to: Parent loads that
        /// user and import copies its ID back into pid. Elements missing from minimized output come
        /// back as the helper's defaults.
        /// </summary>
        public void fromXML(XmlElement element)
        {
            this.fguid = PELLERIX.Common.Helper.getElementValue(element, "GUID");
            this.fcreated = Convert.ToDateTime(PELLERIX.Common.Helper.getElementValue(element, "Created"), CultureInfo.InvariantCulture);
            string createdUTCString = PELLERIX.Common.Helper.getElementValue(element, "CreatedUTC");
            // XML without CreatedUTC yields an empty string here, and the UTC time is then derived
            // from the local Created value.
            if (createdUTCString != "")
            {
                this.fcreatedUTC = Convert.ToDateTime(createdUTCString, CultureInfo.InvariantCulture);
            }
            else
            {
                this.fcreatedUTC = fcreated.ToUniversalTime();
            }
            this.fdistance = PELLERIX.Common.Helper.getElementDoubleValue(element, "Distance");
            this.fduration = PELLERIX.Common.Helper.getElementIntValue(element, "Duration");
            this.fenergyuse = PELLERIX.Common.Helper.getElementDoubleValue(element, "EnergyUse");
            this.fstrokes = PELLERIX.Common.Helper.getElementIntValue(element, "Strokes");
            this.fname = PELLERIX.Common.Helper.getElementValue(element, "Name");
            this.fdeviceid = PELLERIX.Common.Helper.getElementIntValue(element, "DeviceID");
            this.fcourseid = PELLERIX.Common.Helper.getElementValue(element, "CourseID");
            this.fcourseType = (Common.CourseType)PELLERIX.Common.Helper.getElementIntValue(element, "CourseType");
            this.withPWC = PELLERIX.Common.Helper.getElementBoolValue(element, "WithPWC");
            this.stepHeight = PELLERIX.Common.Helper.getElementIntValue(element, "StepHeight");
            this.stepWidth = PELLERIX.Common.Helper.getElementIntValue(element, "StepWidth");
            this.targetPulse = PELLERIX.Common.Helper.getElementIntValue(element, "TargetPulse");
            this.maxPulse = PELLERIX.Common.Helper.getElementIntValue(element, "MaxPulse");
            this.resultMode = (Common.PWCResultMode)PELLERIX.Common.Helper.getElementIntValue(element, "ResultMode");
            this.pwcResult = PELLERIX.Common.Helper.getElementDoubleValue(element, "PWCResult");
            this.userWeight = PELLERIX.Common.Helper.getElementDoubleValue(element, "UserWeight");
            this.userAge = PELLERIX.Common.Helper.getElementIntValue(element, "UserAge");
            this.HasRecoveryValues = PELLERIX.Common.Helper.getElementBoolValue(element, "RecoveryAvailable");
            this.RecoveryStart = PELLERIX.Common.Helper.getElementIntValue(element, "RecoveryStartPulse");
            this.RecoveryEnd = PELLERIX.Common.Helper.getElementIntValue(element, "RecoveryEndPulse");
            this.RecoveryDiff = PELLERIX.Common.Helper.getElementIntValue(element, "RecoveryDifference");
            this.fRecNote = PELLERIX.Common.Helper.getElementDoubleValue(element, "RecoveryNote");
            // realisticCalculation and UseGeoCoord default to true when their element is missing,
            // which minimized output can cause.
            this.RealisticCalculation = PELLERIX.Common.Helper.getElementBoolValue(element, "realisticCalculation", true);
            this.PowerFactor = PELLERIX.Common.Helper.getElementIntValue(element, "PowerFactor");
            this.UseGeoCoord = PELLERIX.Common.Helper.getElementBoolValue(element, "UseGeoCoord", true);
            this.GearSet = (Common.GearSet)PELLERIX.Common.Helper.getElementIntValue(element, "GearSet");
            this.UseAutoPower = PELLERIX.Common.Helper.getElementBoolValue(element, "UseAutoPower");
            this.RaceDatabaseID = PELLERIX.Common.Helper.getElementInt64Value(element, "RaceDatabaseID");
            this.StartPosition = PELLERIX.Common.Helper.getElementDoubleValue(element, "StartPosition");
            this.TargetPosition = PELLERIX.Common.Helper.getElementDoubleValue(element, "TargetPosition");
            this.WithIPN = PELLERIX.Common.Helper.getElementBoolValue(element, "WithIPN");
            this.SoftwareVersion = PELLERIX.Common.Helper.getElementIntValue(element, "SoftwareVersion");
            this.fuploadedToKettFit = PELLERIX.Common.Helper.getElementBoolValue(element, "UploadedToKettFit");
            this.fdeviceKI = PELLERIX.Common.Helper.getElementValue(element, "DeviceKI");
            this.fdeviceCA = PELLERIX.Common.Helper.getElementValue(element, "DeviceCA");
            this.fdeviceSN = PELLERIX.Common.Helper.getElementValue(element, "DeviceSN");
            // DeviceVE falls back to 0 when it is absent, matching minimized output, which leaves
            // out a zero value.
            this.fdeviceVE = PELLERIX.Common.Helper.getElementIntValue(element, "DeviceVE", 0);

            // import must run before the child rows. It creates the row and leaves the new ID in
            // fid, which every write below uses as the parent key. It also sets the UTC creation
            // time again from Created.
            this.import(this.Name, this.Created, this.Parent);
            // Load notice ...
            this.Notice = PELLERIX.Common.Helper.getElementValue(element, "Notice");

            // Load data points

            int i;
            TrainingData trainPoint;
            List<XmlElement> dataPoints = PELLERIX.Common.Helper.getElements(element, "TrainingData");
            for (i = 0; i < dataPoints.Count; i++)
            {
                // Each point is bound to em and queued for storage at once through
                // addTrainingData.
                trainPoint = new TrainingData(this.em);
                trainPoint.ParentID = this.fid;
                trainPoint.fromXML(dataPoints[i]);
                // ParentID is set again after fromXML, so whatever that call leaves there is
                // replaced by this training's ID before the point is stored.
                trainPoint.ParentID = this.fid;
                this.em.addTrainingData(trainPoint);
            }
            // Load continued Training data
            List<XmlElement> continues = PELLERIX.Common.Helper.getElements(element, "ContinuedTraining");
            List<ContinuedTraining> contTrainings = new List<ContinuedTraining>();
            for (i = 0; i < continues.Count; i++)
            {
                ContinuedTraining contPoint = new ContinuedTraining();
                contPoint.fromXML(continues[i]);
                contTrainings.Add(contPoint);
            }
            // setContinuesValues adds the markers one by one and does not remove any marker
            // already stored for fid.
            this.setContinuesValues(contTrainings);

            // Load CoolDown data
            List<XmlElement> cds = PELLERIX.Common.Helper.getElements(element, "CoolDown");
            List<TrainingCoolDown> cdDataAll = new List<TrainingCoolDown>();
            for (i = 0; i < cds.Count; i++)
            {
                TrainingCoolDown cdPoint = new TrainingCoolDown();
                cdPoint.fromXML(cds[i]);
                cdDataAll.Add(cdPoint);
            }
            // Cool-down values are handed over as a whole list, unlike the continue markers above.
            this.em.setCoolDown(this.fid, cdDataAll);
            // Load IPN
            if (this.withIPN)
            {
                // The IPN child element fills the result, which updateIPNResult then stores for
                // this training.
                this.fipn.fromXml(PELLERIX.Common.Helper.getElement(element, "IPN"));
                this.em.updateIPNResult(this);
            }

            // em queues its database work, so this loop polls hasWork with a sleep between checks;
            // when fromXML returns, all rows above have been written.
            while (this.em.hasWork())
            {
                Module1.SleepEx(500, 1);
            }
        }
        #endregion

        #region BINARY
        /// <summary>
        /// Builds a type 5 root message that holds a type 6 header message, an IPN flag with an
        /// optional IPN message, and then counted lists of data points, continue markers and
        /// cool-down values, each as a nested message. The write order is the layout that
        /// fromBinary reads, so a field added here must be added there at the same position, and
        /// both sides must test the same flags. Doubles are narrowed to float, so distance, energy
        /// use, weight, positions and recovery note keep only single precision after a round trip.
        /// </summary>
        public PELLERIX.Binary.BinMsgIOV2 toBinary()
        {
            // optimize is only the value a point flag is compared against below: a flag equal to
            // true sets its mask bit.
            bool optimize = true;

            // dataMask collects one bit for each point value that at least one point has. The same
            // mask is then passed to every point's toBinary, so all points are written with one
            // shared mask.
            uint dataMask = 0;

            PELLERIX.Binary.BinMsgIOV2 rootMessage = new PELLERIX.Binary.BinMsgIOV2();
            rootMessage.initWriter();
            rootMessage.writeMessageType((short)5);
            // Both the root and the header carry BinaryExportVersion. fromBinary rejects versions
            // below 10000 and reads Strokes only from a header version of 10001 or more.
            rootMessage.writeShortValue(Common.BinaryExportVersion);

            PELLERIX.Binary.BinMsgIOV2 trainingMessage = new PELLERIX.Binary.BinMsgIOV2();
            trainingMessage.initWriter();
            trainingMessage.writeMessageType((short)6);
            trainingMessage.writeShortValue(Common.BinaryExportVersion);
            trainingMessage.writeStringValue(this.fguid);
            trainingMessage.writeStringValue(this.fcreatedUTC.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            trainingMessage.writeStringValue(this.fname);
            trainingMessage.writeIntValue(this.fdeviceid);
            trainingMessage.writeStringValue(this.fdeviceKI);
            trainingMessage.writeStringValue(this.fdeviceCA);
            trainingMessage.writeStringValue(this.fdeviceSN);
            trainingMessage.writeIntValue(this.fdeviceVE);
            trainingMessage.writeFloatValue((float)this.fdistance);
            trainingMessage.writeIntValue(this.fduration);
            trainingMessage.writeFloatValue((float)this.fenergyuse);
            trainingMessage.writeStringValue(this.fcourseid);
            trainingMessage.writeIntValue((int)this.fcourseType);
            // PWC values follow a flag. When the flag is false nothing else is written for the
            // group, and fromBinary reads the six values only after reading true.
            if (this.withPWC)
            {
                trainingMessage.writeBoolValue(true);
                trainingMessage.writeIntValue(this.stepHeight);
                trainingMessage.writeIntValue(this.stepWidth);
                trainingMessage.writeIntValue(this.targetPulse);
                trainingMessage.writeIntValue(this.maxPulse);
                trainingMessage.writeIntValue((int)this.resultMode);
                trainingMessage.writeFloatValue((float)this.pwcResult);
            }
            else
            {
                trainingMessage.writeBoolValue(false);
            }
            trainingMessage.writeFloatValue((float)this.userWeight);
            trainingMessage.writeIntValue(this.userAge);
            trainingMessage.writeIntValue(this._softwareVersion);
            
            // Height-profile settings have no flag of their own. The reader decides from the
            // course type written above, so both sides must test the same two course types.
            if ((this.fcourseType == Common.CourseType.ctHeightProfile) || (this.CourseType == Common.CourseType.ctHeightProfile2))
            {
                // For height-profile courses, bits 0x4 and 0x20 are set before the point loop, so
                // the mask passed to the points starts with them even when no point has a positive
                // grade; the loop only adds bits.
                dataMask = 0x24;
                trainingMessage.writeBoolValue(this.realCalc);
                trainingMessage.writeIntValue(this.powerFactor);
                trainingMessage.writeFloatValue((float)this.fstartPosition);
                trainingMessage.writeFloatValue((float)this.ftargetPosition);
                trainingMessage.writeIntValue((int)this.fgearSet);
                trainingMessage.writeBoolValue(this.useAutoPower);
            }
            trainingMessage.writeInt64Value(this._raceDatabaseID);
            // Recovery values follow a flag, and the four values are written only when it is true.
            if (this.fRecAvail)
            {
                trainingMessage.writeBoolValue(true);
                trainingMessage.writeFloatValue((float)this.fRecNote);
                trainingMessage.writeIntValue(this.fRecStart);
                trainingMessage.writeIntValue(this.fRecEnd);
                trainingMessage.writeIntValue(this.fRecDiff);
            }
            else
            {
                trainingMessage.writeBoolValue(false);
            }
            trainingMessage.writeStringValue(this.Notice);
            trainingMessage.writeIntValue(this.Strokes);
            // The header is written into the root as a nested value, and its own message is
            // disposed right away; every nested message below follows the same pattern.
            rootMessage.writeBinMsgIOValue(trainingMessage);
            trainingMessage.Dispose();
            if (this.WithIPN)
            {
                // The IPN result is reloaded from the database before writing, so the export
                // carries the stored result.
                this.loadIPN();
                rootMessage.writeBoolValue(true);
                PELLERIX.Binary.BinMsgIOV2 ipnMessage = this.IPN.toBinary();
                rootMessage.writeBinMsgIOValue(ipnMessage);
                ipnMessage.Dispose();
            }
            else
            {
                rootMessage.writeBoolValue(false);
            }
            
            List<TrainingData> points = this.getPoints();
            TrainingData p;
            // The count goes first so the reader knows how many nested point messages follow.
            // Example on a fitness course: one point with Power 120 and RPM 0 and another with
            // Power 0 and RPM 85 give a mask of 0x1 | 0x2 = 0x3. On a height-profile course the
            // same points give 0x24 | 0x3 = 0x27.
            rootMessage.writeIntValue(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                p = points[i];
                if (p.Power > 0)
                {
                    dataMask = dataMask | 0x1;
                }
                if (p.RPM > 0)
                {
                    dataMask = dataMask | 0x2;
                }
                if (p.Grade > 0)
                {
                    dataMask = dataMask | 0x4;
                }
                if (p.Gear > 0)
                {
                    dataMask = dataMask | 0x8;
                }
                if (p.PulsePercent > 0)
                {
                    dataMask = dataMask | 0x10;
                }
                if (p.AutoPower > 0)
                {
                    dataMask = dataMask | 0x40;
                }
                if (p.Strokes > 0)
                {
                    dataMask = dataMask | 0x80;
                }
                // These flags set their bit when they are true. The numeric values above set
                // theirs only when greater than zero, so a zero or negative value, such as a
                // downhill grade, does not count as present.
                if (p.WithPulseArea == optimize)
                {
                    dataMask = dataMask | 0x800;
                }
                if (p.WithMaxPulse == optimize)
                {
                    dataMask = dataMask | 0x1000;
                }
                if (p.WithRPMArea == optimize)
                {
                    dataMask = dataMask | 0x2000;
                }
                if (p.RangeType > 0)
                {
                    dataMask = dataMask | 0x4000;
                }
                if (p.InShadow == optimize)
                {
                    dataMask = dataMask | 0x8000;
                }
            }
            // Second pass: each point is written with the final mask, which needs the first pass
            // over all points to have finished.
            for (int i = 0; i < points.Count; i++)
            {
                PELLERIX.Binary.BinMsgIOV2 ps = points[i].toBinary(dataMask);
                rootMessage.writeBinMsgIOValue(ps);
                ps.Dispose();
            }
            List<ContinuedTraining> conts = this.getContinues();
            // Continue markers and cool-down values are each written as a count followed by that
            // many nested messages, in the order the database returned them.
            rootMessage.writeIntValue(conts.Count);
            foreach (ContinuedTraining ct in conts)
            {
                PELLERIX.Binary.BinMsgIOV2 ps = ct.toBinary();
                rootMessage.writeBinMsgIOValue(ps);
                ps.Dispose();
            }
            List<TrainingCoolDown> cds = this.getCoolDownValues();
            rootMessage.writeIntValue(cds.Count);
            foreach (TrainingCoolDown tcd in cds)
            {
                PELLERIX.Binary.BinMsgIOV2 ps = tcd.toBinary();
                rootMessage.writeBinMsgIOValue(ps);
                ps.Dispose();
            }
            return rootMessage;
        }

        /// <summary>
        /// Reads a message built by toBinary into this object without touching the database. Header
        /// fields replace the current ones, and the three child lists are replaced by new lists
        /// that importTraining later stores. It always disposes msg. It returns false when the root
        /// is not type 5, when the root version is below 10000, or when the header version is below
        /// 10000; in the last case the rest of the message is still read. A header of another type
        /// leaves the header fields unchanged and is not counted as a failure.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool fromBinary(PELLERIX.Binary.BinMsgIOV2 msg)
        {
            msg.reset();
            if (msg.getMessageType() != 5)
            {
                msg.Dispose();
                return false;
            }
            int count, i;
            bool success = true;
            short version = msg.getShortValue();
            // With a root version below 10000, no header or list is read, and this object is still
            // unchanged at this point.
            if (version < 10000)
            {
                msg.Dispose();
                return false;
            }
            PELLERIX.Binary.BinMsgIOV2 trainingMsg = msg.getBinMsgIOValue();
            trainingMsg.reset();
            byte b;
            
            if (trainingMsg.getMessageType() == 6)
            {
                short sessionVersion = trainingMsg.getShortValue();
                if (sessionVersion >= 10000)
                {
                    this.fguid = trainingMsg.getStringValue();
                    // The CreatedUTC setter sets the local time as well, and Created is then set
                    // from it once more through its own setter.
                    this.CreatedUTC = Convert.ToDateTime(trainingMsg.getStringValue(), CultureInfo.InvariantCulture);
                    this.Created = this.fcreatedUTC.ToLocalTime();
                    this.fname = trainingMsg.getStringValue();
                    this.fdeviceid = trainingMsg.getIntValue();
                    this.fdeviceKI = trainingMsg.getStringValue();
                    this.fdeviceCA = trainingMsg.getStringValue();
                    this.fdeviceSN = trainingMsg.getStringValue();
                    this.fdeviceVE = trainingMsg.getIntValue();
                    this.fdistance = (double)trainingMsg.getFloatValue();
                    this.fduration = trainingMsg.getIntValue();
                    this.fenergyuse = (double)trainingMsg.getFloatValue();
                    this.CourseID = trainingMsg.getStringValue();
                    this.CourseType = (Common.CourseType)trainingMsg.getIntValue();
                    this.WithPWC = trainingMsg.getBoolValue();
                    // When the flag is false, the step, pulse and result values keep whatever this
                    // object held before.
                    if (this.WithPWC)
                    {
                        this.stepHeight = trainingMsg.getIntValue();
                        this.stepWidth = trainingMsg.getIntValue();
                        this.targetPulse = trainingMsg.getIntValue();
                        this.maxPulse = trainingMsg.getIntValue();
                        this.ResultMode = (Common.PWCResultMode)trainingMsg.getIntValue();
                        this.pwcResult = (double)trainingMsg.getFloatValue();
                    }
                    this.UserWeight = (double)trainingMsg.getFloatValue();
                    this.userAge = trainingMsg.getIntValue();

                    this.SoftwareVersion = trainingMsg.getIntValue();
                    // This must test the same course types as toBinary, because no flag comes
                    // before these values.
                    if ((this.CourseType == Common.CourseType.ctHeightProfile) || (this.CourseType == Common.CourseType.ctHeightProfile2))
                    {
                        this.realCalc = trainingMsg.getBoolValue();
                        this.powerFactor = trainingMsg.getIntValue();
                        this.fstartPosition = (double)trainingMsg.getFloatValue();
                        this.ftargetPosition = (double)trainingMsg.getFloatValue();
                        this.fgearSet = (Common.GearSet)trainingMsg.getIntValue();
                        this.useAutoPower = trainingMsg.getBoolValue();
                    }
                    this._raceDatabaseID = trainingMsg.getInt64Value();
                    b = (byte)(trainingMsg.getBoolValue() ? 1 : 0);
                    this.fRecAvail = (b > 0);
                    if (b > 0)
                    {
                        this.fRecNote = (double)trainingMsg.getFloatValue();
                        this.fRecStart = trainingMsg.getIntValue();
                        this.fRecEnd = trainingMsg.getIntValue();
                        this.fRecDiff = trainingMsg.getIntValue();
                    }
                    this.fnotice.Note = trainingMsg.getStringValue();
                    // A header of version 10000 has no Strokes value, and fstrokes then keeps its
                    // current value.
                    if (sessionVersion >= 10001)
                    {
                        this.fstrokes = trainingMsg.getIntValue();
                    }
                }
                else
                {
                    success = false;
                }
            }
            trainingMsg.Dispose();
            // The IPN flag and the lists follow the header in the root and are read even when the
            // header version was rejected.
            b = (byte)(msg.getBoolValue() ? 1 : 0);
            this.withIPN = (b > 0);
            if (b > 0)
            {
                // The stored result for this training is loaded first. If it is valid it is
                // refilled in place and keeps what loadIPNResult set on it; otherwise a new
                // unbound result is filled.
                this.loadIPN();
                IPNTestResult result;
                if ((this.fipn != null) && (this.fipn.Valid))
                {
                    result = this.fipn;
                }
                else
                {
                    result = new IPNTestResult();
                }
                result.fromBinary(msg.getBinMsgIOValue());
                this.fipn = result;
            }
            // scrub previous data
            this.dataPoints = new List<TrainingData>();
            count = msg.getIntValue();
            if (count > 0)
            {
                // A count of zero or less leaves the list empty. Points are appended in the order
                // they are read; the loop only counts down.
                for (i = count; i > 0; i--)
                {
                    TrainingData trPoint = new TrainingData();
                    trPoint.fromBinary(msg.getBinMsgIOValue());
                    this.dataPoints.Add(trPoint);
                }
            }
            // scrub previous continue data
            int cd = msg.getIntValue();
            this.continueData = new List<ContinuedTraining>();
            if (cd > 0)
            {
                for (i = cd; i > 0; i--)
                {
                    ContinuedTraining cPoint = new ContinuedTraining();
                    cPoint.fromBinary(msg.getBinMsgIOValue());
                    this.continueData.Add(cPoint);
                }
            }
            // scrub previous cool down data
            int ccd = msg.getIntValue();
            this.coolDownData = new List<TrainingCoolDown>();
            if (ccd > 0)
            {
                for (i = ccd; i > 0; i--)
                {
                    TrainingCoolDown cdPoint = new TrainingCoolDown();
                    cdPoint.fromBinary(msg.getBinMsgIOValue());
                    this.coolDownData.Add(cdPoint);
                }
            }
            msg.Dispose();
            return success;
        }
        #endregion
        /// <summary>
        /// Stores the state read by fromBinary. When fid is not positive it creates the row for
        /// parent; otherwise it updates the existing row. It then merges the data points by
        /// position and replaces the continue markers, cool-down values and note. The three lists
        /// are null until fromBinary has run. Returns false only when fid is still not positive
        /// after newTraining. On success it also reindexes the training and waits for em's queue to
        /// drain.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool importTraining(User parent)
        {
            bool result;
            // A training that already has an ID keeps its owner; parent is used only for a new
            // row.
            if (this.fid <= 0)
            {
                this.pid = parent.ID;
                this.em.newTraining(this);
            }
            // newTraining leaves the new ID in fid. If it is still not positive, nothing is stored
            // and false is returned.
            if (this.fid > 0)
            {
                this.em.updateIPNResult(this);
                int realCount;
                List<TrainingData> pointsDB = this.em.getTrainingData(this.fid);
                // Points are matched to stored rows by position: point i takes the ID of stored
                // row i and overwrites that row, extra imported points are added, and stored rows
                // beyond the imported count are deleted below. Example: 5 stored and 3 imported
                // points update rows 0 to 2 and delete rows 3 and 4. With 2 stored and 4 imported,
                // rows 0 and 1 are updated and two rows are added.
                for (realCount = 0; realCount < this.dataPoints.Count; realCount++)
                {
                    if (realCount < pointsDB.Count)
                    {
                        this.dataPoints[realCount].ID = pointsDB[realCount].ID;
                        this.dataPoints[realCount].ParentID = this.fid;
                        TrainingData trPoint = this.dataPoints[realCount];
                        this.em.updateTrainingData(trPoint);
                    }
                    else
                    {
                        this.dataPoints[realCount].ParentID = this.fid;
                        TrainingData trPoint = this.dataPoints[realCount];
                        trPoint.ParentID = this.fid;
                        this.em.addTrainingData(trPoint);
                    }
                }
                if (pointsDB.Count > this.dataPoints.Count)
                {
                    int l = this.dataPoints.Count;
                    while (l < pointsDB.Count)
                    {
                        this.em.deleteTrainingData(pointsDB[l]);
                        l++;
                    }
                }
                // Continue markers and cool-down values are handed over as whole lists for fid,
                // unlike fromXML, which adds the markers one by one.
                this.em.setContinuedTrainings(this.fid, this.continueData);
                this.em.setCoolDown(this.fid, this.coolDownData);
                // The header row is written after its children, with the values fromBinary set.
                this.em.updateTraining(this);
                // A training loaded by GUID has no note loaded: the stored row is looked up first,
                // so that the imported text replaces it instead of adding a second row.
                string note = this.fnotice.Note;
                this.em.loadNotice(this);
                this.fnotice.Note = note;
                this.em.updateNotice(this);
                // indexTraining gets the final fid only after all child rows and the note have
                // been queued, and the loop below then waits for that work to finish.
                this.em.indexTraining(this.fid);
                while (this.em.hasWork())
                {
                    Module1.SleepEx(200, 1);
                }
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Equality is by fid alone: two null references are equal, one null is not, and two
        /// different unsaved trainings, both with fid -1, compare equal.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool operator ==(Training u1, Training u2)
        {
            return (ReferenceEquals(u1, null) && ReferenceEquals(u2, null)) ? true :
                (!ReferenceEquals(u1, null) && !ReferenceEquals(u2, null)) ? ((u1.fid == u2.fid) ? true : false) : false;
        }
        /// <summary>
        /// Gives the opposite of == for every combination of null and non-null arguments.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool operator !=(Training u1, Training u2)
        {
            if (ReferenceEquals(u1, null) && !ReferenceEquals(u2, null)) return true;
            if (!ReferenceEquals(u1, null) && ReferenceEquals(u2, null)) return true;
            return (!ReferenceEquals(u1, null) && !ReferenceEquals(u2, null)) ? ((u1.fid == u2.fid) ? false : true) : false;
        }

        #region STRING PROPERTIES
        /// <summary>
        /// Created and CreatedUTC keep each other in step: setting one converts and stores the
        /// other.
        /// </summary>
        public DateTime Created
        {
            get { return this.fcreated; }
            set
            {
                this.fcreated = value;
                this.fcreatedUTC = fcreated.ToUniversalTime();
            }
        }
        public DateTime CreatedUTC
        {
            get { return this.fcreatedUTC; }
            set
            {
                this.fcreatedUTC = value;
                this.fcreated = fcreatedUTC.ToLocalTime();
            }
        }
        #endregion
        #region DOUBLE PROPERTIES
        public double Distance
        {
            get { return this.fdistance; }
            set { this.fdistance = value; }
        }
        /// <summary>
        /// Distance counted from the start of the course. A positive start position is added, while
        /// 0 and the default -1 add nothing. Example: a start of 1500 and a distance of 2000 give
        /// 3500; a start of -1 gives 2000.
        /// </summary>
        public double ContinueDistance
        {
            get
            {
                double startDistance;
                if (this.fstartPosition > 0) startDistance = this.fstartPosition;
                else startDistance = 0;
                return this.fdistance + startDistance;
            }
        }
        #endregion
        #region INT PROPERTIES
        public int Duration
        {
            get { return this.fduration; }
            set { this.fduration = value; }
        }
        /// <summary>
        /// Reads the stored duration as seconds, so 3725 becomes 1 h 2 min 5 s.
        /// </summary>
        public TimeSpan DurationTS
        {
            get { return TimeSpan.FromSeconds(this.fduration); }
        }
        public double EnergyUse
        {
            get { return this.fenergyuse; }
            set { this.fenergyuse = value; }
        }
        public int Strokes
        {
            get { return this.fstrokes; }
            set { this.fstrokes = value; }
        }
        public int ID
        {
            get { return this.fid; }
            set { this.fid = value; }
        }
        public string GUID
        {
            get { return this.fguid; }
            set { this.fguid = value; }
        }
        public long SyncVersion
        {
            get { return this.fsyncVersion; }
            set { this.fsyncVersion = value; }
        }
        public string Name
        {
            get { return this.fname; }
            set { this.fname = value; }
        }
        /// <summary>
        /// Builds a new User and loads it by pid on each access, so every read goes to the
        /// database.
        /// </summary>
        public User Parent
        {
            get { return this.parent(); }
        }
        public int ParentID
        {
            get { return this.pid; }
            set { this.pid = value; }
        }

        /// <summary>
        /// True only while fid is positive, that is, after storing and before deleteObject.
        /// </summary>
        public bool Valid
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return this.valid(); }
        }
        #endregion
        public int DeviceID
        {
            get { return this.fdeviceid; }
            set { this.fdeviceid = value; }
        }
        /// <summary>
        /// Loads the course track on first access and caches it while it stays valid. The course ID
        /// is parsed as a 64-bit integer, so a non-numeric value makes Convert.ToInt64 throw. A
        /// null or empty ID, or a track that getByCourseID leaves invalid, gives null, and an
        /// invalid cached track is looked up again on the next access.
        /// </summary>
        public Track Course
        {
            get
            {
                if ((this.fcourseid != null) && (this.fcourseid != ""))
                {
                    if ((this.ftrack != null) && (this.ftrack.Valid))
                    {
                        return this.ftrack;
                    }
                    else
                    {
                        long trackID = Convert.ToInt64(this.fcourseid);
                        this.ftrack = new Track(this.em);
                        this.ftrack.getByCourseID(trackID);
                        if (this.ftrack.Valid) return this.ftrack;
                    }
                }
                return null;
            }
        }
        public string CourseID
        {
            get { return this.fcourseid; }
            set { this.fcourseid = value; }
        }
        public Common.CourseType CourseType
        {
            get { return this.fcourseType; }
            set { this.fcourseType = value; }
        }
        public double StartPosition
        {
            get { return this.fstartPosition; }
            set { this.fstartPosition = value; }
        }

        public double TargetPosition
        {
            get { return this.ftargetPosition; }
            set { this.ftargetPosition = value; }
        }

        /// <summary>
        /// Decides whether the exports load and include the IPN result and whether fromXML stores
        /// one.
        /// </summary>
        public bool WithIPN
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return this.withIPN; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { this.withIPN = value; }
        }
        #region BOOL PROPERTIES
        /// <summary>
        /// Gates the step, pulse and result values in both exports and in fromBinary.
        /// </summary>
        public bool WithPWC
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return this.withPWC; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { this.withPWC = value; }
        }
        #endregion
        #region INT PROPERTIES
        public int StepHeight
        {
            get { return this.stepHeight; }
            set { this.stepHeight = value; }
        }
        public int StepWidth
        {
            get { return this.stepWidth; }
            set { this.stepWidth = value; }
        }
        public int TargetPulse
        {
            get { return this.targetPulse; }
            set { this.targetPulse = value; }
        }
        public int MaxPulse
        {
            get { return this.maxPulse; }
            set { this.maxPulse = value; }
        }
        public Common.PWCResultMode ResultMode
        {
            get { return this.resultMode; }
            set { this.resultMode = value; }
        }
        #endregion
        #region DOUBLE PROPERTIES
        public double PWCResult
        {
            get { return this.pwcResult; }
            set { this.pwcResult = value; }
        }
        public double UserWeight
        {
            get { return this.userWeight; }
            set { this.userWeight = value; }
        }

        public int UserAge
        {
            get { return this.userAge; }
            set { this.userAge = value; }
        }
        #endregion
        #region BOOL PROPERTIES
        public bool RealisticCalculation
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return this.realCalc; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { this.realCalc = value; }
        }
        #endregion
        #region INT PROPERTIES
        public int PowerFactor
        {
            get { return this.powerFactor; }
            set { this.powerFactor = value; }
        }
        #endregion
        #region BOOL PROPERTIES
        public bool UseGeoCoord
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return this.useGeoCoord; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { this.useGeoCoord = value; }
        }
        #endregion
        public Common.GearSet GearSet
        {
            get { return this.fgearSet; }
            set { this.fgearSet = value; }
        }
        #region BOOL PROPERTIES
        public bool UseAutoPower
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return this.useAutoPower; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { this.useAutoPower = value; }
        }
        /// <summary>
        /// Gates the four recovery values in both exports and in fromBinary.
        /// </summary>
        public bool HasRecoveryValues
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return this.fRecAvail; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { this.fRecAvail = value; }
        }
        #endregion
        #region DOUBLE PROPERTIES
        public double RecoveryNote
        {
            get { return this.fRecNote; }
            set { this.fRecNote = value; }
        }
        #endregion
        #region INT PROPERTIES
        public int RecoveryStart
        {
            get { return this.fRecStart; }
            set { this.fRecStart = value; }
        }
        public int RecoveryEnd
        {
            get { return this.fRecEnd; }
            set { this.fRecEnd = value; }
        }
        public int RecoveryDiff
        {
            get { return this.fRecDiff; }
            set { this.fRecDiff = value; }
        }
        public long RaceDatabaseID
        {
            get { return this._raceDatabaseID; }
            set { this._raceDatabaseID = value; }
        }
        #endregion
        #region STRING PROPERTIES
        /// <summary>
        /// Reading loads the note from the database while the notice object still has a negative
        /// ID; writing stores it at once through updateNotice.
        /// </summary>
        public string Notice
        {
            get { return this.getNotice(); }
            set { this.setNotice(value); }
        }

        public TrainingNotice NoticeObj
        {
            get { return this.fnotice; }
        }
        #endregion
        #region OBJECT PROPERTIES
        /// <summary>
        /// Returns the IPN field as it is; toXml and toBinary call loadIPN first to get the stored
        /// result.
        /// </summary>
        public IPNTestResult IPN
        {
            get { return this.getIPN(); }
        }

        /// <summary>
        /// Statistics are cached after the first successful read, and getStatistics decides whether
        /// a result counts as loaded.
        /// </summary>
        public TrainingStats Statistics
        {
            get
            {
                if (statsLoaded) return this.stats;
                else return this.getStatistics();
            }
        }
        #endregion
        public int SoftwareVersion
        {
            get { return this._softwareVersion; }
            set { this._softwareVersion = value; }
        }
        public bool UploadedToKettFit
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return this.fuploadedToKettFit; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { this.fuploadedToKettFit = value; }
        }
        public string DeviceKI
        {
            get { return this.fdeviceKI; }
            set { this.fdeviceKI = value; }
        }
        public string DeviceCA
        {
            get { return this.fdeviceCA; }
            set { this.fdeviceCA = value; }
        }
        public string DeviceSN
        {
            get { return this.fdeviceSN; }
            set { this.fdeviceSN = value; }
        }
        public int DeviceVE
        {
            get { return this.fdeviceVE; }
            set { this.fdeviceVE = value; }
        }

        /// <summary>
        /// Each of these three getters queries em for fid on every call and keeps no copy.
        /// </summary>
        public List<TrainingData> getPoints()
        {
            return this.em.getTrainingData(this.fid);
        }
        public List<TrainingCoolDown> getCoolDownValues()
        {
            return this.em.getCoolDown(this.fid);
        }
        public List<ContinuedTraining> getContinues()
        {
            return this.em.getContinuedTraining(this.fid);
        }

        /// <summary>
        /// Fills this object from the row with the given id, then loads that training's IPN result.
        /// </summary>
        public void getTraining(int id)
        {
            this.em.getTraining(id, this);
            this.em.loadIPNResult(this);
        }

        /// <summary>
        /// Creates a new row owned by parent, stamped with the current local time and its UTC
        /// equivalent, and returns the ID that newTraining leaves in fid.
        /// </summary>
        public int create(string name, User parent)
        {
            this.fcreated = DateTime.Now;
            this.fcreatedUTC = fcreated.ToUniversalTime();
            this.fname = name;
            this.pid = parent.ID;
            this.em.newTraining(this);
            return this.fid;
        }

        /// <summary>
        /// Like create, but with a given creation date; fromXML uses it to store the imported
        /// header.
        /// </summary>
        public int import(string name, DateTime createDate, User parent)
        {
            this.fcreated = createDate;
            this.fcreatedUTC = fcreated.ToUniversalTime();
            this.fname = name;
            this.pid = parent.ID;
            this.em.newTraining(this);
            return this.fid;
        }

        /// <summary>
        /// Makes this training the point's parent before queuing the insert, so the point is stored
        /// under fid.
        /// </summary>
        public void addPoint(TrainingData data)
        {
            data.ParentID = this.fid;
            this.em.addTrainingData(data);
        }

        public void updatePoint(TrainingData data)
        {
            this.em.updateTrainingData(data);
        }

        /// <summary>
        /// Adds each marker in list order; markers already stored for fid are not removed.
        /// </summary>
        public void setContinuesValues(List<ContinuedTraining> continues)
        {
            for (int i = 0; i < continues.Count; i++)
            {
                this.em.addContinuedTraining(this.fid, continues[i]);
            }
        }

        /// <summary>
        /// Records a resume point. StartIndex is the number of points stored so far and
        /// StartDistance the distance of the last one, which stays at the ContinuedTraining default
        /// when there are no points. Example: with 240 points whose last distance is 5.2, the
        /// marker gets StartIndex 240 and StartDistance 5.2. SyncVersion is then set to 0 and the
        /// header row is written.
        /// </summary>
        public void addContinues()
        {
            // get the current number of points ...
            List<TrainingData> points = this.em.getTrainingData(this.fid);
            ContinuedTraining ct = new ContinuedTraining();
            ct.StartIndex = points.Count;
            if (points.Count > 0)
            {
                ct.StartDistance = points[points.Count - 1].Distance;
            }
            this.em.addContinuedTraining(this.fid, ct);
            this.fsyncVersion = 0;
            this.em.updateTraining(this);
        }

        public void setCoolDownValues(List<TrainingCoolDown> cd)
        {
            this.em.setCoolDown(this.fid, cd);
        }

        public void addCoolDown(TrainingCoolDown cd)
        {
            this.em.addCoolDown(this.fid, cd);
        }

        /// <summary>
        /// updateIPN and loadIPN pass this training to em, which writes or reads its IPN result.
        /// </summary>
        public void updateIPN()
        {
            this.em.updateIPNResult(this);
        }

        public void loadIPN()
        {
            this.em.loadIPNResult(this);
        }

        /// <summary>
        /// These four expose what fromBinary read. The three lists are null until fromBinary has
        /// run, and ImportedNotice reads the note field without loading it from the database.
        /// </summary>
        public List<TrainingData> ImportedPoints
        {
            get { return this.dataPoints; }
        }
        public List<ContinuedTraining> ImportedContinues
        {
            get { return this.continueData; }
        }
        public List<TrainingCoolDown> ImportedCooldown
        {
            get { return this.coolDownData; }
        }
        public string ImportedNotice
        {
            get { return this.fnotice.Note; }
        }

        #region IQueueObject Members

        /// <summary>
        /// Does nothing; rows are created through em.newTraining in create, import and
        /// importTraining.
        /// </summary>
        public override void insert()     
        {
            return;
        }

        /// <summary>
        /// Writes every header column of the row with this ID, holding em's connection mutex for
        /// the whole command and joining Transaction when one is set. Parameters are bound by name,
        /// so the order of the AddWithValue calls need not follow the SQL. Booleans are stored as 1
        /// or 0 and enums as their integer values.
        /// </summary>
        public override void update()
        {
            try
            {
                this.em.ConnectionMutex.WaitOne();
                using SQLiteCommand sql = this.em.Connection.CreateCommand();
                if (this.Transaction != null)
                {
                    sql.Transaction = this.Transaction;
                }
                sql.CommandText = "UPDATE Training SET ";
                sql.CommandText += "PID = @PID, Distance = @Distance, Duration = @Duration,";
                sql.CommandText += "EnergyUse = @EnergyUse, Name = @Name, CourseType = @CourseType, ";
                sql.CommandText += "WithPWC = @WithPWC, StepHeight = @StepHeight, StepWidth = @StepWidth, ";
                sql.CommandText += "TargetPulse = @TargetPulse, MaxPulse = @MaxPulse, ResultMode = @ResultMode, ";
                sql.CommandText += "PWCResult = @PWCResult, UserWeight = @UserWeight, UserAge = @UserAge, ";
                sql.CommandText += "RecoveryAvailable = @RecoveryAvailable, RecoveryStartPulse = @RecoveryStartPulse, RecoveryEndPulse = @RecoveryEndPulse, ";
                sql.CommandText += "RecoveryDifference = @RecoveryDifference, RecoveryNote = @RecoveryNote, realisticCalculation = @realisticCalculation, ";
                sql.CommandText += "PowerFactor = @PowerFactor, UseGeoCoord = @UseGeoCoord, GearSet = @GearSet, ";
                sql.CommandText += "UseAutoPower = @UseAutoPower, RaceDatabaseID = @RaceDatabaseID, StartPosition = @StartPosition, ";
                sql.CommandText += "TargetPosition = @TargetPosition, WithIPN = @WithIPN, SoftwareVersion = @SoftwareVersion, UploadedToKettFit = @UploadedToKettFit, ";
                sql.CommandText += "DeviceKI = @DeviceKI, DeviceCA = @DeviceCA, CreatedUTC = @CreatedUTC, DeviceSN = @DeviceSN, DeviceVE = @DeviceVE, GUID = @GUID, ";
                sql.CommandText += "SyncVersion = @SyncVersion, Strokes = @strokes ";
                sql.CommandText += "WHERE ID = @id";

                sql.Parameters.AddWithValue("PID", this.ParentID);
                sql.Parameters.AddWithValue("Distance", this.Distance);
                sql.Parameters.AddWithValue("Duration", this.Duration);
                sql.Parameters.AddWithValue("EnergyUse", this.EnergyUse);
                sql.Parameters.AddWithValue("Name", this.Name);
                sql.Parameters.AddWithValue("CourseType", (int)this.CourseType);
                sql.Parameters.AddWithValue("WithPWC", (this.withPWC ? 1 : 0));
                sql.Parameters.AddWithValue("StepHeight", this.StepHeight);
                sql.Parameters.AddWithValue("StepWidth", this.StepWidth);
                sql.Parameters.AddWithValue("TargetPulse", this.TargetPulse);
                sql.Parameters.AddWithValue("MaxPulse", this.MaxPulse);
                sql.Parameters.AddWithValue("ResultMode", (int)this.ResultMode);
                sql.Parameters.AddWithValue("PWCResult", this.PWCResult);
                sql.Parameters.AddWithValue("UserWeight", this.UserWeight);
                sql.Parameters.AddWithValue("UserAge", this.UserAge);
                sql.Parameters.AddWithValue("RecoveryAvailable", (this.fRecAvail ? 1 : 0));
                sql.Parameters.AddWithValue("RecoveryStartPulse", this.RecoveryStart);
                sql.Parameters.AddWithValue("RecoveryEndPulse", this.RecoveryEnd);
                sql.Parameters.AddWithValue("RecoveryDifference", this.RecoveryDiff);
                sql.Parameters.AddWithValue("RecoveryNote", this.RecoveryNote);
                sql.Parameters.AddWithValue("realisticCalculation", this.realCalc ? 1 : 0);
                sql.Parameters.AddWithValue("PowerFactor", this.powerFactor);
                sql.Parameters.AddWithValue("UseGeoCoord", (this.useGeoCoord ? 1 : 0));
                sql.Parameters.AddWithValue("GearSet", (int)this.fgearSet);
                sql.Parameters.AddWithValue("UseAutoPower", (this.useAutoPower ? 1 : 0));
                sql.Parameters.AddWithValue("RaceDatabaseID", this._raceDatabaseID);
                sql.Parameters.AddWithValue("StartPosition", this.fstartPosition);
                sql.Parameters.AddWithValue("TargetPosition", this.ftargetPosition);
                sql.Parameters.AddWithValue("WithIPN", (this.WithIPN ? 1 : 0));
                sql.Parameters.AddWithValue("SoftwareVersion", this.SoftwareVersion);
                sql.Parameters.AddWithValue("UploadedToKettFit", (this.UploadedToKettFit ? 1 : 0));
                sql.Parameters.AddWithValue("DeviceKI", this.DeviceKI);
                sql.Parameters.AddWithValue("DeviceCA", this.DeviceCA);
                // CreatedUTC is stored as text in the same date pattern the exports use.
                sql.Parameters.AddWithValue("CreatedUTC", this.CreatedUTC.ToString("yyyy-MM-dd HH:mm:ss"));
                sql.Parameters.AddWithValue("DeviceSN", this.DeviceSN);
                sql.Parameters.AddWithValue("DeviceVE", this.DeviceVE);
                sql.Parameters.AddWithValue("GUID", this.GUID);
                sql.Parameters.AddWithValue("id", this.ID);
                sql.Parameters.AddWithValue("SyncVersion", this.SyncVersion);
                sql.Parameters.AddWithValue("strokes", this.Strokes);
                sql.ExecuteNonQuery();
            }
            finally
            {
                // Released in finally so that a failing command does not leave the connection
                // locked for other users of em.
                this.em.ConnectionMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Deletes through em and sets fid to -1, so afterwards Valid is false and the object
        /// compares like an unsaved training.
        /// </summary>
        public override void deleteObject()
        {
            this.em.deleteTraining(this);
            this.fid = -1;
        }

        /// <summary>
        /// Nothing to run here for a training.
        /// </summary>
        public override void execute()
        {
            return;
        }
        #endregion
        #region CONVENIENCE METHODS
        public override string ToString()
        {
            // A training that was never named returns null, because no constructor sets fname.
            return this.fname;
        }
        #endregion
        // Methods ..
        internal void setCreatedRaw(DateTime dt)
        {
            // Sets only the local time and leaves fcreatedUTC as it is, unlike the Created setter.
            this.fcreated = dt;
        }
        internal void setCreatedUTCRaw(DateTime dt)
        {
            // Sets only the UTC time and leaves fcreated as it is, unlike the CreatedUTC setter.
            this.fcreatedUTC = dt;
        }
        private User parent()
        {
            User u = new User(this.em);
            u.getUser(this.pid);
            return u;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        private bool valid()
        {
            bool result = this.fid > 0;
            return result;
        }
        /// <summary>
        /// Loads the note from the database while the notice object has a negative ID, then returns
        /// the note field.
        /// </summary>
        private string getNotice()
        {
            if (this.fnotice.ID < 0)
            {
                this.em.loadNotice(this);
            }
            return this.fnotice.Note;
        }
        /// <summary>
        /// Reads this training's row from TrainingStats under the connection mutex. PID -1 in the
        /// result marks that no row was read. When em is not open, that empty result is returned
        /// and nothing is cached. Column indexes in the reader calls follow the order of the SELECT
        /// list, so a column added to the query must be read at the matching index.
        /// </summary>
        private TrainingStats getStatistics()
        {
            TrainingStats stat = new TrainingStats();
            stat.PID = -1;
            if (this.em.isOpen())
            {
                SQLiteDataReader sr = null;
                bool readFailed = false;
                try
                {
                    this.em.ConnectionMutex.WaitOne();
                    SQLiteCommand sql = this.em.Connection.CreateCommand();
                    sql.CommandText = "SELECT PID, Duration, Distance, EnergyUse, Power_Avg, Power_Max, Power_Min, Speed_Avg, Speed_Max, Speed_Min, ";
                    sql.CommandText += "Grade_Avg, Grade_Max, Grade_Min, RPM_Avg, RPM_Max, RPM_Min, Pulse_Avg, Pulse_Max, Pulse_Min, ";
                    sql.CommandText += "Gear_Avg, Gear_Max, Gear_Min, Height_Avg, Height_Max, Height_Min, AutoPower_Avg, AutoPower_Max, AutoPower_Min, Strokes, ";
                    sql.CommandText += "BrakeLevel_Avg, BrakeLevel_Max, BrakeLevel_Min,AvPower_Avg, AvPower_Max, AvPower_Min,MaxPower_Avg, MaxPower_Max, MaxPower_Min, ";
                    sql.CommandText += "SPM_Avg, SPM_Max, SPM_Min ";
                    sql.CommandText += "FROM TrainingStats WHERE PID = @ID;";
                    sql.Parameters.AddWithValue("ID", this.fid);
                    sr = sql.ExecuteReader();
                    // If several rows match, each one overwrites the values of the row before it;
                    // NULL columns leave the TrainingStats defaults in place.
                    while (sr.Read())
                    {
                        try
                        {
                            if (!sr.IsDBNull(0)) stat.PID = sr.GetInt32(0);
                            if (!sr.IsDBNull(1)) stat.Duration = sr.GetInt32(1);
                            if (!sr.IsDBNull(2)) stat.Distance = sr.GetDouble(2);
                            if (!sr.IsDBNull(3)) stat.EnergyUse = sr.GetDouble(3);
                            if (!sr.IsDBNull(4)) stat.Power_Avg = sr.GetDouble(4);
                            if (!sr.IsDBNull(5)) stat.Power_Max = sr.GetDouble(5);
                            if (!sr.IsDBNull(6)) stat.Power_Min = sr.GetDouble(6);
                            if (!sr.IsDBNull(7)) stat.Speed_Avg = sr.GetDouble(7);
                            if (!sr.IsDBNull(8)) stat.Speed_Max = sr.GetDouble(8);
                            if (!sr.IsDBNull(9)) stat.Speed_Min = sr.GetDouble(9);
                            if (!sr.IsDBNull(10)) stat.Grade_Avg = sr.GetDouble(10);
                            if (!sr.IsDBNull(11)) stat.Grade_Max = sr.GetDouble(11);
                            if (!sr.IsDBNull(12)) stat.Grade_Min = sr.GetDouble(12);
                            if (!sr.IsDBNull(13)) stat.RPM_Avg = sr.GetDouble(13);
                            if (!sr.IsDBNull(14)) stat.RPM_Max = sr.GetDouble(14);
                            if (!sr.IsDBNull(15)) stat.RPM_Min = sr.GetDouble(15);
                            if (!sr.IsDBNull(16)) stat.Pulse_Avg = sr.GetDouble(16);
                            if (!sr.IsDBNull(17)) stat.Pulse_Max = sr.GetDouble(17);
                            if (!sr.IsDBNull(18)) stat.Pulse_Min = sr.GetDouble(18);
                            if (!sr.IsDBNull(19)) stat.Gear_Avg = sr.GetDouble(19);
                            if (!sr.IsDBNull(20)) stat.Gear_Max = sr.GetDouble(20);
                            if (!sr.IsDBNull(21)) stat.Gear_Min = sr.GetDouble(21);
                            if (!sr.IsDBNull(22)) stat.Height_Avg = sr.GetDouble(22);
                            if (!sr.IsDBNull(23)) stat.Height_Max = sr.GetDouble(23);
                            if (!sr.IsDBNull(24)) stat.Height_Min = sr.GetDouble(24);
                            if (!sr.IsDBNull(25)) stat.AutoPower_Avg = sr.GetDouble(25);
                            if (!sr.IsDBNull(26)) stat.AutoPower_Max = sr.GetDouble(26);
                            if (!sr.IsDBNull(27)) stat.AutoPower_Min = sr.GetDouble(27);
                            if (!sr.IsDBNull(28)) stat.Strokes = sr.GetInt32(28);
                            if (!sr.IsDBNull(29)) stat.BrakeLevel_Avg = sr.GetInt32(29);
                            if (!sr.IsDBNull(30)) stat.BrakeLevel_Max = sr.GetInt32(30);
                            if (!sr.IsDBNull(31)) stat.BrakeLevel_Min = sr.GetInt32(31);
                            if (!sr.IsDBNull(32)) stat.AvPower_Avg = sr.GetDouble(32);
                            if (!sr.IsDBNull(33)) stat.AvPower_Max = sr.GetInt32(33);
                            if (!sr.IsDBNull(34)) stat.AvPower_Min = sr.GetInt32(34);
                            if (!sr.IsDBNull(35)) stat.MaxPower_Avg = sr.GetDouble(35);
                            if (!sr.IsDBNull(36)) stat.MaxPower_Max = sr.GetInt32(36);
                            if (!sr.IsDBNull(37)) stat.MaxPower_Min = sr.GetInt32(37);
                            if (!sr.IsDBNull(38)) stat.SPM_Avg = sr.GetDouble(38);
                            if (!sr.IsDBNull(39)) stat.SPM_Max = sr.GetInt32(39);
                            if (!sr.IsDBNull(40)) stat.SPM_Min = sr.GetInt32(40);
                        }
                        catch (Exception)
                        {
                            // The failure is only noted, and reading goes on with the next row.
                            readFailed = true;
                        }
                    }
                    sr.Close();
                }
                finally
                {
                    // Closes a reader left open by an exception before the mutex is released.
                    if (sr != null && !sr.IsClosed) sr.Close();
                    this.em.ConnectionMutex.ReleaseMutex();
                }
                this.stats = stat;
                // Statistics with a failed read are not kept as loaded, so the next access reads
                // them again.
                this.statsLoaded = !readFailed;
            }
            return stat;
        }
        /// <summary>
        /// The note is written to the database here at once, not on update.
        /// </summary>
        private void setNotice(string notice)
        {
            this.fnotice.Note = notice;
            this.em.updateNotice(this);
        }
        private IPNTestResult getIPN()
        {
            return this.fipn;
        }
        // member variables ...
        private bool statsLoaded;
        /// <summary>
        /// Cached result of getStatistics, used only while statsLoaded is true.
        /// </summary>
        private TrainingStats stats;
        private DateTime fcreated;
        private DateTime fcreatedUTC;
        private double fdistance;
        private int fduration;
        private double fenergyuse;
        private int fstrokes;
        /// <summary>
        /// -1 until the row is stored and again after deleteObject; every child query uses it as
        /// the parent key.
        /// </summary>
        private int fid;
        private string fguid;
        private long fsyncVersion;
        private string fname;
        /// <summary>
        /// ID of the owning user, -1 until create, import or importTraining sets it.
        /// </summary>
        private int pid;
        private int fdeviceid;
        /// <summary>
        /// Course ID kept as text, which Course parses as a 64-bit integer.
        /// </summary>
        private string fcourseid;
        private Common.CourseType fcourseType;
        private bool withPWC;
        private int stepHeight, stepWidth, targetPulse, maxPulse;
        private Common.PWCResultMode resultMode;
        private double pwcResult, userWeight;
        private int userAge;
        private bool realCalc;
        private int powerFactor;
        /// <summary>
        /// -1 when unset; only a positive start position counts in ContinueDistance.
        /// </summary>
        private double fstartPosition, ftargetPosition;
        private bool withIPN;
        private bool useGeoCoord;
        private Common.GearSet fgearSet;
        private bool useAutoPower;
        private long _raceDatabaseID;
        /// <summary>
        /// Written into the XML and the binary header; new trainings start with 2040.
        /// </summary>
        private int _softwareVersion;
        private bool fRecAvail;
        private double fRecNote;
        private int fRecStart, fRecEnd, fRecDiff;
        private bool fuploadedToKettFit;
        private string fdeviceKI;
        private string fdeviceCA;
        private string fdeviceSN;
        private int fdeviceVE;

        /// <summary>
        /// Notice object whose ID tells getNotice whether the note still has to be loaded.
        /// </summary>
        private TrainingNotice fnotice;
        /// <summary>
        /// IPN result, filled by loadIPN, fromXML or fromBinary and stored through updateIPNResult.
        /// </summary>
        private IPNTestResult fipn;

        /// <summary>
        /// Cache for Course, null until the first access.
        /// </summary>
        private Track ftrack;

        /// <summary>
        /// These three lists are filled only by fromBinary and stored by importTraining; they stay
        /// null until fromBinary runs.
        /// </summary>
        private List<TrainingData> dataPoints;
        private List<TrainingCoolDown> coolDownData;
        private List<ContinuedTraining> continueData;
    }
}
