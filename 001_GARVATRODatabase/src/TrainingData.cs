/*
 * Holds one row of the TrainingData table, a set of measurements at one point in time (distance,
 * speed, power, pulse, positions and range limits), and moves it between memory, the SQLite table,
 * XML elements and binary messages. insert, update and deleteObject each take em.ConnectionMutex,
 * build a parameterized command, join Transaction when one is set, and run it. The row's identity
 * lives in fid, which only the ID setter and deleteObject change. toXml and fromXML use one named
 * child element per value, with an option to leave some out. toBinary and fromBinary use a
 * BinMsgIOV2 in which a bit mask decides which optional blocks follow a fixed header, so both must
 * keep the same block order.
 */
using System;
using System.Xml;
using PELLERIX.Common;
using PELLERIX.Binary;
using System.Security.Cryptography;

namespace GARVATRO.Database
{	
	/// <summary>
	/// representing database row in table "TrainingData"
	/// </summary>
	public class TrainingData:QueueObject
	{
        /// <summary>
        /// Database ID of the row this object maps to, used by the WHERE clause of update and
        /// deleteObject. No constructor, copy or deserializer sets it, so it stays 0 until ID is
        /// assigned, and deleteObject sets it to -1.
        /// </summary>
        long fid;
		/// <summary>
		/// Parent row ID, written to the PID column by insert only; setDefaults makes it -1.
		/// </summary>
		int fpid;
		/// <summary>
		/// Offset in whole seconds; PointInTimeTS adds it to today's midnight.
		/// </summary>
		int fpointInTime;
		/// <summary>
		/// Stored and exchanged as a plain number; toBinary narrows it to a short.
		/// </summary>
		int frangeType;

		double fdistance;
		double fspeed;
		double fpower;
		double fenergy;
		double fgrade;
		double fpulse;
		/// <summary>
		/// Each of the pulse-area pair, fmaxPulse and the RPM-area pair belongs to one of the
		/// with-flags below; a minimized toXml and the binary mask blocks carry these values
		/// together with their flag.
		/// </summary>
		double fpulseAreaMax;
		double fpulseAreaMin;
		double fmaxPulse;
		double frpmAreaMax;
		double frpmAreaMin;
		double fpulsePercent;
		double fAvPower;
		double fmaxpower;
		double frpm;
		int fstrokes;
        int fstrokesperminute;
        int fAutoPower;

		int fgear;
        int fbrakeLevel;

		/// <summary>
		/// Written as integers 1 and 0 in SQL and binary, and read back as true only for 1.
		/// </summary>
		bool fwithPulseArea;
		bool fwithMaxPulse;
		bool fwithRPMArea;
		bool finShadow;

		/// <summary>
		/// fposition goes to CoordX and CoordY in SQL and XML only; binary messages carry
		/// fpositionGeo and fheight but not fposition.
		/// </summary>
		DBPoint2D fposition;
		DBPoint2D fpositionGeo;
		double fheight;

        /// <summary>
        /// Copies every field except fid, so a copy starts with ID 0 and is not tied to any row
        /// until ID is set. A new field has to be added here and in setDefaults, both SQL
        /// statements, both XML methods and both binary methods.
        /// </summary>
        private void copyFrom(TrainingData d)
        {
            fpid = d.fpid;
            fgrade = d.fgrade;
            fpointInTime = d.fpointInTime;
            fpower = d.fpower;
            fbrakeLevel = d.fbrakeLevel;
            fspeed = d.fspeed;
            fpulse = d.fpulse;
            frpm = d.frpm;
            fdistance = d.fdistance;
            fenergy = d.fenergy;
            fgear = d.fgear;
            fpulsePercent = d.fpulsePercent;
            fstrokes = d.fstrokes;
            fAvPower = d.fAvPower;
            fmaxpower = d.fmaxpower;
            fstrokesperminute = d.fstrokesperminute;
            fposition = d.fposition;
            fpositionGeo = d.fpositionGeo;
            fheight = d.fheight;
            fAutoPower = d.fAutoPower;
            fpulseAreaMax = d.fpulseAreaMax;
            fpulseAreaMin = d.fpulseAreaMin;
            fmaxPulse = d.fmaxPulse;
            frpmAreaMin = d.frpmAreaMin;
            frpmAreaMax = d.frpmAreaMax;
            fwithMaxPulse = d.fwithMaxPulse;
            fwithPulseArea = d.fwithPulseArea;
            fwithRPMArea = d.fwithRPMArea;
            frangeType = d.frangeType;
            finShadow = d.finShadow;
        }

        /// <summary>
        /// Resets every field except fid. fpid becomes -1, and both points become fresh (0,0)
        /// points, so Position and PositionGeo are set as soon as construction ends.
        /// </summary>
        private void setDefaults()
        {
            fpid = -1;
            fgrade = 0;
            fpointInTime = 0;
            fpower = 0;
            fbrakeLevel = 0;
            fspeed = 0;
            fpulse = 0;
            frpm = 0;
            fdistance = 0;
            fenergy = 0;
            fgear = 0;
            fpulsePercent = 0;
            fstrokes = 0;
            fAvPower = 0;
            fmaxpower = 0;
            fstrokesperminute = 0;
            fposition = new DBPoint2D(0, 0);
            fpositionGeo = new DBPoint2D(0, 0);
            fheight = 0;
            fAutoPower = 0;
            fpulseAreaMax = 0;
            fpulseAreaMin = 0;
            fmaxPulse = 0;
            frpmAreaMin = 0;
            frpmAreaMax = 0;
            fwithMaxPulse = false;
            fwithPulseArea = false;
            fwithRPMArea = false;
            frangeType = 0;
            finShadow = false;
        }

        /// <summary>
        /// Copies d's values but binds the copy to the given database, which insert, update and
        /// deleteObject will then use.
        /// </summary>
        public TrainingData(TrainingData d, DB database)
            : base(database)
        {
            em = database;
            copyFrom(d);
        }

        /// <summary>
        /// The copy uses the same database as d, through d.em.
        /// </summary>
        public TrainingData(TrainingData d)
            : base(d.em)
        {
            em = d.em;
            copyFrom(d);
        }

        public TrainingData(DB database)
            : base(database)
        {
            setDefaults();
        }

        /// <summary>
        /// Assigns no database to em itself, while update, insert and deleteObject all read em.
        /// </summary>
        public TrainingData()
        {
            setDefaults();
        }

        public override void update()
        {
            // The mutex is held for the whole command and released in the finally block, even when
            // ExecuteNonQuery throws.
            em.ConnectionMutex.WaitOne();
            try
            {
                using System.Data.SQLite.SQLiteCommand cmd = em.Connection.CreateCommand();
                // When Transaction is set, the command joins it, so the change commits or rolls
                // back with the rest of that transaction.
                if (Transaction != null)
                    cmd.Transaction = Transaction;

                // Rewrites every column but PID from the fields, so a change made through ParentID
                // is not stored by update.
                cmd.CommandText = "UPDATE TrainingData SET PointInTime = @PointInTime, Distance = @Distance, Speed = @Speed, Power = @Power, Energy = @Energy, Grade = @Grade, ";
                cmd.CommandText += "RPM = @RPM, Pulse = @Pulse, Gear = @Gear, PulsePercent = @PulsePercent, Strokes = @Strokes, AvPower = @AvPower, MaxPower = @MaxPower, StrokesPerMinute = @StrokesPerMinute, ";
                cmd.CommandText += "CoordX = @CoordX, CoordY = @CoordY, GeoCoordX = @GeoCoordX, GeoCoordY = @GeoCoordY, Height = @Height, WithPulseArea = @WithPulseArea, PulseAreaMin = @PulseAreaMin, PulseAreaMax = @PulseAreaMax, ";
                cmd.CommandText += "WithMaxPulse = @WithMaxPulse, MaxPulse = @MaxPulse, WithRPMArea = @WithRPMArea, RPMAreaMin = @RPMAreaMin, RPMAreaMax = @RPMAreaMax, AutoPower = @AutoPower, RangeType = @RangeType, InShadow = @InShadow, ";
                cmd.CommandText += "BrakeLevel = @brakeLevel ";
                cmd.CommandText += "WHERE ID = @id";

                cmd.Parameters.AddWithValue("PointInTime", fpointInTime);
                cmd.Parameters.AddWithValue("Distance", fdistance);
                cmd.Parameters.AddWithValue("Speed", fspeed);
                cmd.Parameters.AddWithValue("Power", fpower);
                cmd.Parameters.AddWithValue("Energy", fenergy);
                cmd.Parameters.AddWithValue("Grade", fgrade);
                cmd.Parameters.AddWithValue("RPM", frpm);
                cmd.Parameters.AddWithValue("Pulse", fpulse);
                cmd.Parameters.AddWithValue("Gear", fgear);
                cmd.Parameters.AddWithValue("PulsePercent", fpulsePercent);
                cmd.Parameters.AddWithValue("Strokes", fstrokes);
                cmd.Parameters.AddWithValue("AvPower", fAvPower);
                cmd.Parameters.AddWithValue("MaxPower", fmaxpower);
                cmd.Parameters.AddWithValue("StrokesPerMinute", fstrokesperminute);
                cmd.Parameters.AddWithValue("CoordX", fposition.X);
                cmd.Parameters.AddWithValue("CoordY", fposition.Y);
                cmd.Parameters.AddWithValue("GeoCoordX", PositionGeo.X);
                cmd.Parameters.AddWithValue("GeoCoordY", PositionGeo.Y);
                cmd.Parameters.AddWithValue("Height", fheight);
                cmd.Parameters.AddWithValue("WithPulseArea", fwithPulseArea ? 1 : 0);
                cmd.Parameters.AddWithValue("PulseAreaMin", fpulseAreaMin);
                cmd.Parameters.AddWithValue("PulseAreaMax", fpulseAreaMax);
                cmd.Parameters.AddWithValue("WithMaxPulse", fwithMaxPulse ? 1 : 0);
                cmd.Parameters.AddWithValue("MaxPulse", fmaxPulse);
                cmd.Parameters.AddWithValue("WithRPMArea", fwithRPMArea ? 1 : 0);
                cmd.Parameters.AddWithValue("RPMAreaMin", frpmAreaMin);
                cmd.Parameters.AddWithValue("RPMAreaMax", frpmAreaMax);
                cmd.Parameters.AddWithValue("AutoPower", fAutoPower);
                cmd.Parameters.AddWithValue("RangeType", frangeType);
                cmd.Parameters.AddWithValue("InShadow", finShadow ? 1 : 0);
                cmd.Parameters.AddWithValue("brakeLevel", fbrakeLevel);
                // fid selects the row. When fid is 0 (never set) or -1 (after deleteObject), the
                // statement matches no row and changes nothing.
                cmd.Parameters.AddWithValue("id", fid);

                cmd.ExecuteNonQuery();
            }
            finally
            {
                em.ConnectionMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Removes the row with ID fid, then sets fid to -1 so a later update or delete matches no
        /// row. Like update and insert, it holds ConnectionMutex for the command.
        /// </summary>
        public override void deleteObject()
        {
            em.ConnectionMutex.WaitOne();
            try
            {
                using System.Data.SQLite.SQLiteCommand cmd = em.Connection.CreateCommand();
                if (Transaction != null)
                    cmd.Transaction = Transaction;

                cmd.CommandText = "DELETE FROM TrainingData WHERE ID = @id";
                cmd.Parameters.AddWithValue("id", fid);

                cmd.ExecuteNonQuery();
                // Reached only after the DELETE has run; if ExecuteNonQuery throws, fid keeps its
                // value.
                fid = -1;
            }
            finally
            {
                em.ConnectionMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Same locking and transaction rules as update.
        /// </summary>
        public override void insert()
        {
            em.ConnectionMutex.WaitOne();
            try
            {
                using System.Data.SQLite.SQLiteCommand cmd = em.Connection.CreateCommand();
                if (Transaction != null)
                    cmd.Transaction = Transaction;

                // PID and every value column are listed, but not ID. The new row's ID is not read
                // back into fid, so after insert this object still holds whatever ID it had
                // before.
                cmd.CommandText = "INSERT INTO TrainingData (PID, PointInTime, Distance, Speed, Power, Energy, Grade, RPM, Pulse, Gear, PulsePercent, Strokes, AvPower, MaxPower, StrokesPerMinute, CoordX, CoordY, GeoCoordX, GeoCoordY, Height, WithPulseArea, PulseAreaMin, PulseAreaMax, WithMaxPulse, MaxPulse, WithRPMArea, RPMAreaMin, RPMAreaMax, AutoPower, RangeType, InShadow, BrakeLevel) VALUES (";
                cmd.CommandText += "@PID, @PointInTime, @Distance, @Speed, @Power, @Energy, @Grade, @RPM, @Pulse, @Gear, @PulsePercent, ";
                cmd.CommandText += "@Strokes, @AvPower, @MaxPower, @StrokesPerMinute, @CoordX, @CoordY, @GeoCoordX, @GeoCoordY, @Height, ";
                cmd.CommandText += "@WithPulseArea, @PulseAreaMin, @PulseAreaMax, @WithMaxPulse, @MaxPulse, @WithRPMArea, @RPMAreaMin, @RPMAreaMax, @AutoPower, @RangeType, @InShadow, @brakeLevel)";

                cmd.Parameters.AddWithValue("PID", fpid);
                cmd.Parameters.AddWithValue("PointInTime", fpointInTime);
                cmd.Parameters.AddWithValue("Distance", fdistance);
                cmd.Parameters.AddWithValue("Speed", fspeed);
                cmd.Parameters.AddWithValue("Power", fpower);
                cmd.Parameters.AddWithValue("Energy", fenergy);
                cmd.Parameters.AddWithValue("Grade", fgrade);
                cmd.Parameters.AddWithValue("RPM", frpm);
                cmd.Parameters.AddWithValue("Pulse", fpulse);
                cmd.Parameters.AddWithValue("Gear", fgear);
                cmd.Parameters.AddWithValue("PulsePercent", fpulsePercent);
                cmd.Parameters.AddWithValue("Strokes", fstrokes);
                cmd.Parameters.AddWithValue("AvPower", fAvPower);
                cmd.Parameters.AddWithValue("MaxPower", fmaxpower);
                cmd.Parameters.AddWithValue("StrokesPerMinute", fstrokesperminute);
                cmd.Parameters.AddWithValue("CoordX", fposition.X);
                // Position returns fposition, so this and the CoordX line read the same point.
                cmd.Parameters.AddWithValue("CoordY", Position.Y);
                cmd.Parameters.AddWithValue("GeoCoordX", PositionGeo.X);
                cmd.Parameters.AddWithValue("GeoCoordY", PositionGeo.Y);
                cmd.Parameters.AddWithValue("Height", fheight);
                cmd.Parameters.AddWithValue("WithPulseArea", fwithPulseArea ? 1 : 0);
                cmd.Parameters.AddWithValue("PulseAreaMin", fpulseAreaMin);
                cmd.Parameters.AddWithValue("PulseAreaMax", fpulseAreaMax);
                cmd.Parameters.AddWithValue("WithMaxPulse", fwithMaxPulse ? 1 : 0);
                cmd.Parameters.AddWithValue("MaxPulse", fmaxPulse);
                cmd.Parameters.AddWithValue("WithRPMArea", fwithRPMArea ? 1 : 0);
                cmd.Parameters.AddWithValue("RPMAreaMin", frpmAreaMin);
                cmd.Parameters.AddWithValue("RPMAreaMax", frpmAreaMax);
                cmd.Parameters.AddWithValue("AutoPower", fAutoPower);
                cmd.Parameters.AddWithValue("RangeType", frangeType);
                cmd.Parameters.AddWithValue("InShadow", finShadow ? 1 : 0);
                cmd.Parameters.AddWithValue("brakeLevel", fbrakeLevel);

                cmd.ExecuteNonQuery();
            }
            finally
            {
                em.ConnectionMutex.ReleaseMutex();
            }
        }

		/// <summary>
		/// Does no work of its own; the row is stored through insert, update and deleteObject.
		/// </summary>
		public override void execute()
		{
		}

        /// <summary>
        /// Appends one child element per value to targetElement. With minimizeData set, some values
        /// are left out: PulsePercent when it is not above 0, the strokes group and CoordX/CoordY
        /// always, and each range pair or MaxPulse when its with-flag is false.
        /// </summary>
        public void toXml(System.Xml.XmlElement targetElement, System.Xml.XmlDocument refDocument, Boolean minimizeData)
        {
            // Fixes the decimal separator to a period, so 12.5 is written as "12.5" whatever the
            // current culture's separator is.
            System.Globalization.NumberFormatInfo formatInfo = new System.Globalization.NumberFormatInfo();
            formatInfo.NumberDecimalSeparator = ".";

            // PointInTime and RangeType are ints and are written with the current culture's
            // default format, not with formatInfo.
            Helper.addElement(refDocument, targetElement, "PointInTime", fpointInTime.ToString());
            Helper.addElement(refDocument, targetElement, "Distance", fdistance.ToString(formatInfo));
            Helper.addElement(refDocument, targetElement, "Speed", fspeed.ToString(formatInfo));
            Helper.addElement(refDocument, targetElement, "Power", fpower.ToString(formatInfo));
            Helper.addElement(refDocument, targetElement, "BrakeLevel", fbrakeLevel.ToString(formatInfo));
            Helper.addElement(refDocument, targetElement, "Energy", fenergy.ToString(formatInfo));
            Helper.addElement(refDocument, targetElement, "Grade", fgrade.ToString(formatInfo));
            Helper.addElement(refDocument, targetElement, "RPM", frpm.ToString(formatInfo));
            Helper.addElement(refDocument, targetElement, "Pulse", fpulse.ToString(formatInfo));
            Helper.addElement(refDocument, targetElement, "Gear", fgear.ToString(formatInfo));
            // Example: in minimized mode a PulsePercent of 0 produces no element, while 65.5
            // produces "65.5".
            if (!minimizeData || fpulsePercent > 0)
            {
                Helper.addElement(refDocument, targetElement, "PulsePercent", fpulsePercent.ToString(formatInfo));
            }
            // The strokes group and the CoordX/CoordY pair appear only in full output.
            if (!minimizeData)
            {
                Helper.addElement(refDocument, targetElement, "Strokes", fstrokes.ToString(formatInfo));
                Helper.addElement(refDocument, targetElement, "AvPower", fAvPower.ToString(formatInfo));
                Helper.addElement(refDocument, targetElement, "MaxPower", fmaxpower.ToString(formatInfo));
                Helper.addElement(refDocument, targetElement, "StrokesPerMinute", fstrokesperminute.ToString(formatInfo));
                Helper.addElement(refDocument, targetElement, "CoordX", fposition.X.ToString(formatInfo));
                Helper.addElement(refDocument, targetElement, "CoordY", fposition.Y.ToString(formatInfo));
            }
            Helper.addElement(refDocument, targetElement, "GeoCoordX", fpositionGeo.X.ToString(formatInfo));
            Helper.addElement(refDocument, targetElement, "GeoCoordY", fpositionGeo.Y.ToString(formatInfo));
            Helper.addElement(refDocument, targetElement, "Height", fheight.ToString(formatInfo));
            // A bool's ToString gives "True" or "False" whatever provider is passed; the
            // with-flags are written that way, unlike InShadow.
            Helper.addElement(refDocument, targetElement, "WithPulseArea", fwithPulseArea.ToString(formatInfo));
            // The flag element itself is always written; only the pair that depends on it is
            // dropped.
            if (!minimizeData || fwithPulseArea)
            {
                Helper.addElement(refDocument, targetElement, "PulseAreaMin", fpulseAreaMin.ToString(formatInfo));
                Helper.addElement(refDocument, targetElement, "PulseAreaMax", fpulseAreaMax.ToString(formatInfo));
            }
            Helper.addElement(refDocument, targetElement, "WithMaxPulse", fwithMaxPulse.ToString(formatInfo));
            if (!minimizeData || fwithMaxPulse)
            {
                Helper.addElement(refDocument, targetElement, "MaxPulse", fmaxPulse.ToString(formatInfo));
            }
            Helper.addElement(refDocument, targetElement, "WithRPMArea", fwithRPMArea.ToString(formatInfo));
            if (!minimizeData || fwithRPMArea)
            {
                Helper.addElement(refDocument, targetElement, "RPMAreaMin", frpmAreaMin.ToString(formatInfo));
                Helper.addElement(refDocument, targetElement, "RPMAreaMax", frpmAreaMax.ToString(formatInfo));
            }
            Helper.addElement(refDocument, targetElement, "AutoPower", fAutoPower.ToString(formatInfo));
            Helper.addElement(refDocument, targetElement, "RangeType", frangeType.ToString());
            // InShadow is written as "1" or "0" because fromXML compares it as an integer with 1.
            Helper.addElement(refDocument, targetElement, "InShadow", finShadow ? "1" : "0");
        }

        /// <summary>
        /// Full output: the same as calling the three-argument overload with minimizeData false.
        /// </summary>
        public void toXml(System.Xml.XmlElement targetElement, System.Xml.XmlDocument refDocument)
        {
            toXml(targetElement, refDocument, false);
        }

        /// <summary>
        /// Reads every element toXml can write, whether or not it was minimized. Any value left out
        /// of the XML gets whatever the Helper getter returns for an absent element. fid and fpid
        /// are not read.
        /// </summary>
        public void fromXML(XmlElement element)
        {
            fpointInTime = Helper.getElementIntValue(element, "PointInTime");
            fdistance = Helper.getElementDoubleValue(element, "Distance");
            fspeed = Helper.getElementDoubleValue(element, "Speed");
            fpower = Helper.getElementDoubleValue(element, "Power");
            fbrakeLevel = Helper.getElementIntValue(element, "BrakeLevel");
            fenergy = Helper.getElementDoubleValue(element, "Energy");
            fgrade = Helper.getElementDoubleValue(element, "Grade");
            frpm = Helper.getElementDoubleValue(element, "RPM");
            fpulse = Helper.getElementDoubleValue(element, "Pulse");
            fgear = Helper.getElementIntValue(element, "Gear");
            fpulsePercent = Helper.getElementDoubleValue(element, "PulsePercent");
            fstrokes = Helper.getElementIntValue(element, "Strokes");
            fAvPower = Helper.getElementDoubleValue(element, "AvPower");
            fmaxpower = Helper.getElementDoubleValue(element, "MaxPower");
            fstrokesperminute = Helper.getElementIntValue(element, "StrokesPerMinute");
            // Both point fields are replaced by new points built from the two coordinates.
            fposition = new DBPoint2D(Helper.getElementDoubleValue(element, "CoordX"), Helper.getElementDoubleValue(element, "CoordY"));
            fpositionGeo = new DBPoint2D(Helper.getElementDoubleValue(element, "GeoCoordX"), Helper.getElementDoubleValue(element, "GeoCoordY"));
            fheight = Helper.getElementDoubleValue(element, "Height");
            fwithPulseArea = Helper.getElementBoolValue(element, "WithPulseArea");
            fpulseAreaMin = Helper.getElementDoubleValue(element, "PulseAreaMin");
            fpulseAreaMax = Helper.getElementDoubleValue(element, "PulseAreaMax");
            fwithMaxPulse = Helper.getElementBoolValue(element, "WithMaxPulse");
            fmaxPulse = Helper.getElementDoubleValue(element, "MaxPulse");
            fwithRPMArea = Helper.getElementBoolValue(element, "WithRPMArea");
            frpmAreaMin = Helper.getElementDoubleValue(element, "RPMAreaMin");
            frpmAreaMax = Helper.getElementDoubleValue(element, "RPMAreaMax");
            fAutoPower = Helper.getElementIntValue(element, "AutoPower");
            frangeType = Helper.getElementIntValue(element, "RangeType");
            // Only the value 1 gives true; 0 or any other number gives false.
            finShadow = (Helper.getElementIntValue(element, "InShadow") == 1);
        }

        /// <summary>
        /// Builds a message with a fixed header (type, version, mask, time, distance, energy,
        /// pulse, speed), then one optional block for each mask bit in a fixed order. fromBinary
        /// reads the same order, so a new block has to go in the same place in both methods.
        /// </summary>
        public BinMsgIOV2 toBinary(uint dataMask)
        {
            BinMsgIOV2 message = new BinMsgIOV2();
            message.initWriter();
            message.writeMessageType(MsgTypes.MSG_TYPE_TRAINING_DATA);
            // fromBinary accepts the message only if this version is 10000 or higher.
            message.writeShortValue(Common.BinaryExportVersion);
            // The uint mask travels as an int; the cast keeps all 32 bits, so a mask with its top
            // bit set also comes back unchanged.
            message.writeIntValue((int)dataMask);
            message.writeIntValue(fpointInTime);
            // Doubles written as floats keep only single precision, so what fromBinary reads back
            // may differ slightly from the original value.
            message.writeFloatValue((float)fdistance);
            message.writeFloatValue((float)fenergy);
            // Math.Round rounds halves to the even neighbour, so a pulse of 72.5 is sent as 72 and
            // 73.5 as 74. Values outside the short range do not survive the cast.
            message.writeShortValue((short)Math.Round(fpulse));
            message.writeFloatValue((float)fspeed);
            if ((dataMask & (uint)TrainingDataMask.TD_MSKPOWER) != 0)
                message.writeShortValue((short)Math.Round(fpower));
            if ((dataMask & (uint)TrainingDataMask.TD_MSKRPM) != 0)
                message.writeShortValue((short)Math.Round(frpm));
            if ((dataMask & (uint)TrainingDataMask.TD_MSKGRADE) != 0)
                message.writeFloatValue((float)fgrade);
            // The int is cut to a signed byte, so gears from -128 to 127 travel intact and 200,
            // for example, arrives as -56.
            if ((dataMask & (uint)TrainingDataMask.TD_MSKGEAR) != 0)
                message.writeByteValue((sbyte)fgear);
            if ((dataMask & (uint)TrainingDataMask.TD_MSKPULSEPERC) != 0)
                message.writeFloatValue((float)fpulsePercent);
            // The geo coordinates stay doubles, unlike the other values; height goes with them as
            // a float.
            if ((dataMask & (uint)TrainingDataMask.TD_MSKPOSITIONGEO) != 0)
            {
                message.writeDoubleValue(fpositionGeo.X);
                message.writeDoubleValue(fpositionGeo.Y);
                message.writeFloatValue((float)fheight);
            }
            if ((dataMask & (uint)TrainingDataMask.TD_MSKAUTOPOWER) != 0)
                message.writeShortValue((short)fAutoPower);
            if ((dataMask & (uint)TrainingDataMask.TD_MSKSTROKES) != 0)
            {
                message.writeShortValue((short)fstrokes);
                message.writeShortValue((short)Math.Round(fAvPower));
                message.writeShortValue((short)Math.Round(fmaxpower));
                message.writeShortValue((short)fstrokesperminute);
            }
            if ((dataMask & (uint)TrainingDataMask.TD_MSKPULSEAREAHI) != 0)
            {
                // Each with-flag goes out as a byte of 1 or 0, ahead of the values that belong to
                // it.
                message.writeByteValue((sbyte)(fwithPulseArea ? 1 : 0));
                message.writeShortValue((short)Math.Round(fpulseAreaMin));
                message.writeShortValue((short)Math.Round(fpulseAreaMax));
            }
            if ((dataMask & (uint)TrainingDataMask.TD_MSKMAXPULSE) != 0)
            {
                message.writeByteValue((sbyte)(fwithMaxPulse ? 1 : 0));
                message.writeShortValue((short)Math.Round(fmaxPulse));
            }
            if ((dataMask & (uint)TrainingDataMask.TD_MSKRPMAREA) != 0)
            {
                message.writeByteValue((sbyte)(fwithRPMArea ? 1 : 0));
                message.writeShortValue((short)Math.Round(frpmAreaMin));
                message.writeShortValue((short)Math.Round(frpmAreaMax));
            }
            if ((dataMask & (uint)TrainingDataMask.TD_MSKRANGETYPE) != 0)
                message.writeShortValue((short)frangeType);
            if ((dataMask & (uint)TrainingDataMask.TD_MSKINSHADOW) != 0)
            {
                message.writeByteValue((sbyte)(finShadow ? 1 : 0));
            }
            // The brake level is written after all other blocks under the strokes bit. fromBinary
            // reads it only when the version is 10001 or higher, so an older version number leaves
            // this last byte unread.
            if ((dataMask & (uint)TrainingDataMask.TD_MSKSTROKES) != 0)
                message.writeByteValue((sbyte)fbrakeLevel);
            return message;
        }

        /// <summary>
        /// Fills the fields from a message built by toBinary and returns true, or returns false
        /// when the type does not match or the version is below 10000. Fields whose mask bit is
        /// clear keep their current values, and fid, fpid and fposition are never set here. msg is
        /// disposed on both paths, so the caller must not use it afterwards.
        /// </summary>
        public bool fromBinary(BinMsgIOV2 msg)
        {
            // Rewinds the reader so that parsing starts at the message type, even when msg has
            // been read before.
            msg.reset();
            if (msg.getMessageType() == MsgTypes.MSG_TYPE_TRAINING_DATA)
            {
                short version = msg.getShortValue();
                // A wrong type or an older version assigns no field at all.
                if (version >= 10000)
                {
                    uint dataMask = (uint)msg.getIntValue();
                    fpointInTime = msg.getIntValue();
                    fdistance = msg.getFloatValue();
                    fenergy = msg.getFloatValue();
                    // Pulse comes back as the whole number toBinary rounded it to.
                    fpulse = msg.getShortValue();
                    fspeed = msg.getFloatValue();
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKPOWER) != 0)
                        fpower = msg.getShortValue();
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKRPM) != 0)
                        frpm = msg.getShortValue();
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKGRADE) != 0)
                        fgrade = msg.getFloatValue();
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKGEAR) != 0)
                        fgear = msg.getByteValue();
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKPULSEPERC) != 0)
                        fpulsePercent = msg.getFloatValue();
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKPOSITIONGEO) != 0)
                    {
                        // The X value is read into a local first, so the two coordinates are read
                        // in the order toBinary wrote them.
                        double _positionGeoX = msg.getDoubleValue();
                        fpositionGeo = new DBPoint2D(_positionGeoX, msg.getDoubleValue());
                        fheight = msg.getFloatValue();
                    }
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKAUTOPOWER) != 0)
                        fAutoPower = msg.getShortValue();
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKSTROKES) != 0)
                    {
                        fstrokes = msg.getShortValue();
                        fAvPower = msg.getShortValue();
                        fmaxpower = msg.getShortValue();
                        fstrokesperminute = msg.getShortValue();
                    }
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKPULSEAREAHI) != 0)
                    {
                        // Only the byte 1 sets a flag to true.
                        fwithPulseArea = (msg.getByteValue() == 1);
                        fpulseAreaMin = msg.getShortValue();
                        fpulseAreaMax = msg.getShortValue();
                    }
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKMAXPULSE) != 0)
                    {
                        fwithMaxPulse = (msg.getByteValue() == 1);
                        fmaxPulse = msg.getShortValue();
                    }
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKRPMAREA) != 0)
                    {
                        // WithRPMArea, RPMAreaMax, RangeType, InShadow and BrakeLevel are plain
                        // setters on the same fields, so using the property here is the same as
                        // assigning the field.
                        WithRPMArea = (msg.getByteValue() == 1);
                        frpmAreaMin = msg.getShortValue();
                        RPMAreaMax = msg.getShortValue();
                    }
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKRANGETYPE) != 0)
                        RangeType = msg.getShortValue();
                    if ((dataMask & (uint)TrainingDataMask.TD_MSKINSHADOW) != 0)
                    {
                        InShadow = (msg.getByteValue() == 1);
                    }
                    // Needs both the strokes bit and version 10001 or higher, matching the last
                    // byte toBinary writes.
                    if ((version >= 10001) && ((dataMask & (uint)TrainingDataMask.TD_MSKSTROKES) != 0))
                        BrakeLevel = msg.getByteValue();

                    // Disposing here means every successful parse consumes the message.
                    msg.Dispose();
                    return true;
                }
            }
            msg.Dispose();
            return false;
        }

        /// <summary>
        /// Setting ID picks the row that later update and deleteObject calls act on.
        /// </summary>
        public long ID
        {
            get { return fid; }
            set { fid = value; }
        }

        /// <summary>
        /// Read by insert only; update does not write it.
        /// </summary>
        public int ParentID
        {
            get { return fpid; }
            set { fpid = value; }
        }

        public double Grade
        {
            get { return fgrade; }
            set { fgrade = value; }
        }

		public int PointInTime
        {
			get { return fpointInTime; }
			set { fpointInTime = value; }
		}

		/// <summary>
		/// Today's midnight plus fpointInTime + 1 seconds, for example 0 gives 00:00:01 and 59
		/// gives 00:01:00. The result depends on the date at the moment of the call, and values of
		/// 86399 or more fall on a later day.
		/// </summary>
		public DateTime PointInTimeTS
		{
			get
			{
				DateTime d = DateTime.Today+TimeSpan.FromSeconds(fpointInTime+1);
				return d;
			}
		}

		public double Power
        {
			get { return fpower; }
			set { fpower = value; }
		}

        public int BrakeLevel
        {
            get { return fbrakeLevel; }
            set { fbrakeLevel = value; }
        }
        
		public double Pulse
        {
			get { return fpulse; }
			set { fpulse = value; }
		}

		public double RPM
        {
			get { return frpm; }
			set { frpm = value; }
		}

		public double Speed
        {
			get { return fspeed; }
			set { fspeed = value; }
		}

		/// <summary>
		/// The 3.6 divisor turns km/h into m/s, times 60 gives metres per minute, and 1000 divided
		/// by that gives minutes per kilometre. Example: 12 km/h is 3.333 m/s, which is 200 m/min,
		/// which is 5 min/km. A speed of 0 returns 0 instead of dividing by zero.
		/// </summary>
		public double Pace
		{
			get
			{
				if (fspeed != 0)
				{
					double p = 1000 / ((fspeed/3.6)*60);
					return p;
				}
				return 0;
			}
		}

		public double Distance
        {
			get { return fdistance; }
			set { fdistance = value; }
		}

		public double Energy
        {
			get { return fenergy; }
			set { fenergy = value; }
		}

		public int Gear
        {
			get { return fgear; }
			set { fgear = value; }
		}

		public double PulsePercent
        {
			get { return fpulsePercent; }
			set { fpulsePercent = value; }
		}

		/// <summary>
		/// Stored in CoordX/CoordY and in XML only; binary messages do not carry it.
		/// </summary>
		public DBPoint2D Position
		{
			get { return fposition; }
			set { fposition = value; }
		}

		/// <summary>
		/// Travels in the geo block of binary messages together with Height.
		/// </summary>
		public DBPoint2D PositionGeo
		{
			get { return fpositionGeo; }
			set { fpositionGeo = value; }
		}

		public double Height
        {
			get { return fheight; }
			set { fheight = value; }
		}

		/// <summary>
		/// Narrowed to a short in binary messages.
		/// </summary>
		public int AutoPower
        {
			get { return fAutoPower; }
			set { fAutoPower = value; }
		}

		/// <summary>
		/// Strokes, AvPower, MaxPower and StrokesPerMinute travel together under the strokes mask
		/// bit, each as a short.
		/// </summary>
		public int Strokes
        {
			get { return fstrokes; }
			set { fstrokes = value; }
		}

		public double AvPower
        {
			get { return fAvPower; }
			set { fAvPower = value; }
		}

		public double MaxPower
        {
			get { return fmaxpower; }
			set { fmaxpower = value; }
		}

        public int StrokesPerMinute
        {
			get { return fstrokesperminute; }
			set { fstrokesperminute = value; }
		}

		public double PulseAreaMax
        {
			get { return fpulseAreaMax; }
			set { fpulseAreaMax = value; }
		}

		public double PulseAreaMin
        {
			get { return fpulseAreaMin; }
			set { fpulseAreaMin = value; }
		}

		public double MaxPulse
        {
			get { return fmaxPulse; }
			set { fmaxPulse = value; }
		}

		public double RPMAreaMin
        {
			get { return frpmAreaMin; }
			set { frpmAreaMin = value; }
		}

		public double RPMAreaMax
        {
			get { return frpmAreaMax; }
			set { frpmAreaMax = value; }
		}

		public bool WithPulseArea
        {
			get { return fwithPulseArea; }
			set { fwithPulseArea = value; }
		}

		public bool WithMaxPulse
        {
			get { return fwithMaxPulse; }
			set { fwithMaxPulse = value; }
		}

		public bool WithRPMArea
        {
			get { return fwithRPMArea; }
			set { fwithRPMArea = value; }
		}

		/// <summary>
		/// Narrowed to a short in binary messages.
		/// </summary>
		public int RangeType
        {
			get { return frangeType; }
			set { frangeType = value; }
		}

		/// <summary>
		/// Written as 1 or 0 in SQL, XML and binary alike.
		/// </summary>
		public bool InShadow
        {
			get { return finShadow; }
			set { finShadow = value; }
		}
	}
}
