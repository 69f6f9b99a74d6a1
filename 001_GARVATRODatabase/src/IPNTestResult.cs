/*
 * Holds one test result linked to a training record by ID, and moves it between memory, XML
 * elements and binary messages. Both constructors throw until Common.Initialized is set. They put
 * -1 into the ID and result fields, 0 into chain type and seed, and false into the flag. The XML
 * and binary pairs carry only the seven result fields, never ID or TrainingID, so callers must
 * restore the link separately. The linked Training is read from the database on first access and
 * then kept.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Runtime.InteropServices;
using PELLERIX.Binary;
using PELLERIX.Common;

namespace GARVATRO.Database
{
    public class IPNTestResult
    {
        private DB _db;
        private int _id;
        private int _trainingID;
        private Training _training;
        private int _pulseResult;
        private int _BFResult;
        private int _powerResult;
        private int _chainType;
        private int _lastSlot;
        private bool _testAfter12Weeks;
        private int _randomSeed;

        /// <summary>
        /// Binds the result to the given database object. That object is used later only when
        /// TestTraining loads the linked training.
        /// </summary>
        public IPNTestResult(DB db)
        {
            if (!Common.Initialized)
                throw new Exception("NOT INITIALIZED!");

            _db = db;
            _id = -1;
            _trainingID = -1;
            _pulseResult = -1;
            _BFResult = -1;
            _powerResult = -1;
            _chainType = 0;
            _lastSlot = -1;
            _training = null;
            _testAfter12Weeks = false;
            _randomSeed = 0;
        }

        /// <summary>
        /// Same defaults as the other constructor, but binds to the shared DB.Instance.
        /// </summary>
        public IPNTestResult()
        {
            if(!Common.Initialized)
                throw new Exception("NOT INITIALIZED!");

            _db = DB.Instance;
            _id = -1;
            _trainingID = -1;
            _pulseResult = -1;
            _BFResult = -1;
            _powerResult = -1;
            _chainType = 0;
            _lastSlot = -1;
            _training = null;
            _testAfter12Weeks = false;
            _randomSeed = 0;
        }

        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public int TrainingID
        {
            get { return _trainingID; }
            set { _trainingID = value; }
        }

        /// <summary>
        /// Builds and loads the Training from _trainingID only on the first get and then returns
        /// the cached object. Setting TrainingID afterwards does not reload it, so set the ID
        /// before the first access.
        /// </summary>
        public Training TestTraining
        {
            get
            {
                if (_training == null)
                {
                    _training = new Training(_db);
                    _training.getTraining(_trainingID);
                }

                return _training;
            }
        }

        public int PulseResult
        {
            get { return _pulseResult; }
            set { _pulseResult = value; }
        }

        public int BFResult
        {
            get { return _BFResult; }
            set { _BFResult = value; }
        }

        public int PowerResult
        {
            get { return _powerResult; }
            set { _powerResult = value; }
        }

        public int ChainType
        {
            get { return _chainType; }
            set { _chainType = value; }
        }

        public int LastSlot
        {
            get { return _lastSlot; }
            set { _lastSlot = value; }
        }

        public bool TestAfter12Weeks
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return _testAfter12Weeks; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { _testAfter12Weeks = value; }
        }

        public int RandomSeed
        {
            get { return _randomSeed; }
            set { _randomSeed = value; }
        }

        /// <summary>
        /// Needs both a training link and a BF value. For example, TrainingID 0 with BFResult 0 is
        /// valid, while the -1 defaults of a new object are not.
        /// </summary>
        public bool Valid
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                if (_trainingID > -1 && _BFResult > -1)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Writes the seven result fields as child elements by name. fromXml reads them back by the
        /// same names, so a renamed element must change in both methods.
        /// </summary>
        public void toXml(XmlElement element, XmlDocument refDocument)
        {
            NumberFormatInfo ni = new NumberFormatInfo();
            ni.NumberDecimalSeparator = ".";

            Helper.addElement(refDocument, element, "PulseResult", _pulseResult.ToString());
            Helper.addElement(refDocument, element, "BFResult", _BFResult.ToString());
            Helper.addElement(refDocument, element, "PowerResult", _powerResult.ToString());
            Helper.addElement(refDocument, element, "ChainType", _chainType.ToString());
            Helper.addElement(refDocument, element, "LastSlot", _lastSlot.ToString());
            Helper.addElement(refDocument, element, "TestAfter12Weeks", _testAfter12Weeks.ToString());
            Helper.addElement(refDocument, element, "RandomSeed", _randomSeed.ToString());
        }

        public void fromXml(XmlElement element)
        {
            _pulseResult = Helper.getElementIntValue(element, "PulseResult");
            _BFResult = Helper.getElementIntValue(element, "BFResult");
            _powerResult = Helper.getElementIntValue(element, "PowerResult");
            _chainType = Helper.getElementIntValue(element, "ChainType");
            _lastSlot = Helper.getElementIntValue(element, "LastSlot");
            _testAfter12Weeks = Helper.getElementBoolValue(element, "TestAfter12Weeks");
            _randomSeed = Helper.getElementIntValue(element, "RandomSeed");
        }

        /// <summary>
        /// Layout: message type, a short version, five ints, one bool, then the seed int.
        /// fromBinary reads the values in exactly this order, so any added or moved field must
        /// change in both methods.
        /// </summary>
        public BinMsgIOV2 toBinary()
        {
            BinMsgIOV2 msg = new BinMsgIOV2();

            msg.initWriter();
            msg.writeMessageType(BinMessageType.MSG_IPN_TEST_RES);
            msg.writeShortValue(Common.BinaryExportVersion);
            msg.writeIntValue(_pulseResult);
            msg.writeIntValue(_BFResult);
            msg.writeIntValue(_powerResult);
            msg.writeIntValue(_chainType);
            msg.writeIntValue(_lastSlot);
            msg.writeBoolValue(_testAfter12Weeks);
            msg.writeIntValue(_randomSeed);

            return msg;
        }

        /// <summary>
        /// Rewinds the message before reading the type. A wrong type or a version below 10000
        /// returns false and leaves every field unchanged. The message is disposed on every path,
        /// so the caller must not use it again after this call.
        /// </summary>
        [return:MarshalAs(UnmanagedType.U1)]
        public bool fromBinary(BinMsgIOV2 msg)
        {
            msg.reset();

            if (msg.getMessageType() == BinMessageType.MSG_IPN_TEST_RES)
            {
                short incVersion = msg.getShortValue();

                if (incVersion >= 10000)
                {
                    _pulseResult = msg.getIntValue();
                    _BFResult = msg.getIntValue();
                    _powerResult = msg.getIntValue();
                    _chainType = msg.getIntValue();
                    _lastSlot = msg.getIntValue();
                    _testAfter12Weeks = msg.getBoolValue();
                    _randomSeed = msg.getIntValue();

                    msg.Dispose();
                    return true;
                }
            }

            msg.Dispose();
            return false;
        }
    }
}
