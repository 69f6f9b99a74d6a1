using System;
using System.Data.SQLite;
using System.Globalization;
using System.Xml;
using PELLERIX.Common;
using PELLERIX.Binary;

namespace GARVATRO.Database
{
    /// <summary>
    /// <para>Description: Information about user zone</para>
    /// </summary>
    public class UserZone
    {
        /// <summary>
        /// Copies every field, including ID and PID; the name is a string and is shared, which is
        /// harmless since strings are immutable.
        /// </summary>
        public UserZone(UserZone z)
        {
            this._id = z._id;
            this._pid = z._pid;
            this._number = z._number;
            this._name = z._name;
            this._show = z._show;
            this._color = z._color;
            this._minimum = z._minimum;
            this._maximum = z._maximum;
        }

        /// <summary>
        /// A zone made this way starts with ID 0 and a null name, as no defaults are set.
        /// </summary>
        public UserZone()
        {
        }

        public void ToXml(XmlElement targetElement, XmlDocument refDocument)
        {
            NumberFormatInfo ni = new NumberFormatInfo();
            ni.NumberDecimalSeparator = ".";

            Helper.addElement(refDocument, targetElement, "Number", this._number.ToString());
            Helper.addElement(refDocument, targetElement, "Name", this._name);
            Helper.addElement(refDocument, targetElement, "Show", this._show.ToString());
            // The color is written as an unsigned number; FromXML reads it back through a 64-bit
            // value, so a full alpha byte survives.
            Helper.addElement(refDocument, targetElement, "Color", this._color.ToString());
            Helper.addElement(refDocument, targetElement, "Minimum", this._minimum.ToString(ni));
            Helper.addElement(refDocument, targetElement, "Maximum", this._maximum.ToString(ni));
        }
        public void FromXML(XmlElement element)
        {
            _number = Helper.getElementIntValue(element, "Number");
            _name = Helper.getElementValue(element, "Name");
            _show = Helper.getElementBoolValue(element, "Show");
            // Read through a 64-bit value: a color above int.MaxValue, such as one with a full
            // alpha byte, does not fit an int.
            _color = (uint)Helper.getElementInt64Value(element, "Color");
            _minimum = Helper.getElementDoubleValue(element, "Minimum");
            _maximum = Helper.getElementDoubleValue(element, "Maximum");
        }

        public BinMsgIOV2 toBinary()
        {
            BinMsgIOV2 msg = new BinMsgIOV2();
            msg.initWriter();
            // The field order below is the wire layout that fromBinary reads back in the same
            // order.
            msg.writeMessageType((short)Enums.MESSAGE_TYPE.UserZoneEvent);
            msg.writeShortValue(Common.BinaryExportVersion);
            msg.writeIntValue(_number);                                                                     // Number
            msg.writeStringValue(_name);                                                                    // Name
            msg.writeBoolValue(_show);                                                                      // Show
            // The cast to int keeps the bit pattern, so the uint color comes back unchanged
            // through the matching cast on read.
            msg.writeIntValue((int)_color);                                                                 // Color
            msg.writeFloatValue((float)_minimum);                                                           // Minimum
            msg.writeFloatValue((float)_maximum);                                                           // Maximum

            return msg;
        }
        public bool fromBinary(BinMsgIOV2 msg)
        {
            // Rewinding first means parsing always starts at the message type, whatever was read
            // before.
            msg.reset();

            if (msg.getMessageType() == (short)Enums.MESSAGE_TYPE.UserZoneEvent)
            {
                bool bres = true;

                // A version below 10000 returns false and leaves the zone unchanged; ID and PID
                // are never part of the message.
                if (msg.getShortValue() >= 10000)
                {
                    _number = msg.getIntValue();                                                            // Number
                    _name = msg.getStringValue();                                                           // Name
                    _show = msg.getBoolValue();                                                             // Show
                    _color = (uint)msg.getIntValue();                                                       // Color
                    _minimum = msg.getFloatValue();                                                         // Minimum
                    _maximum = msg.getFloatValue();                                                         // Maximum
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
            set { _id = value; }
        }
        /// <summary>
        /// <para>(Integer) Parent record ID from the database, must not to be changed</para>
        /// </summary>
        public int PID
        {
            get { return _pid; }
            set { _pid = value; }
        }
        /// <summary>
        /// <para>(Integer) Zone index</para>
        /// </summary>
        public int Number
        {
            get { return _number; }
            set { _number = value; }
        }
        /// <summary>
        /// <para>(String) Zone name</para>
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        /// <summary>
        /// <para>(Boolean) Flag if zone area is visible</para>
        /// </summary>
        public bool Show
        {
            get { return _show; }
            set { _show = value; }
        }
        /// <summary>
        /// <para>(Unsigned Integer) Color (Color.ToArgb)</para>
        /// </summary>
        public uint Color
        {
            get { return _color; }
            set { _color = value; }
        }
        /// <summary>
        /// <para>(Double) Minimum (bottom) value border</para>
        /// </summary>
        public double Minimum
        {
            get { return _minimum; }
            set { _minimum = value; }
        }
        /// <summary>
        /// <para>(Double) Maximum (up) value border</para>
        /// </summary>
        public double Maximum
        {
            get { return _maximum; }
            set { _maximum = value; }
        }
        #endregion

        #region variables
        private int _id;
        private int _pid;
        private int _number;
        private string _name;
        private bool _show;
        private uint _color;
        private double _minimum;
        private double _maximum;
        #endregion
    }
}
