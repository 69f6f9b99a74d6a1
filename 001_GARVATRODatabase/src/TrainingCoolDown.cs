/*
 * Describes one cool-down section of a training, with start, end, title and marker colour, and
 * converts it to and from XML elements and binary messages. The colour travels in both forms as a
 * 32-bit ARGB integer. Both reader methods overwrite all four fields, and the XML and binary forms
 * carry the same fields.
 */
using System;
using System.Xml;
using System.Globalization;
using System.Drawing;
using System.Runtime.InteropServices;
using PELLERIX.Binary;
using PELLERIX.Common;

namespace GARVATRO.Database
{
    public class TrainingCoolDown
    {
        private int fstart;
        private int fend;
        private String ftitle;
        private Color fcolor;

        /// <summary>
        /// Start and End both begin at 0, and the marker is blue. The title stays null until
        /// assigned.
        /// </summary>
        public TrainingCoolDown()
        {
            fstart = 0;
            fend = 0;
            fcolor = Color.Blue;
        }

        /// <summary>
        /// The colour is written as ToArgb, so blue (FF0000FF) becomes the signed integer
        /// -16776961. fromXML turns it back with Color.FromArgb.
        /// </summary>
        public void toXml(XmlElement targetElement, XmlDocument refDocument)
        {
            NumberFormatInfo ni = new NumberFormatInfo();
            ni.NumberDecimalSeparator = ".";

            Helper.addElement(refDocument, targetElement, "Start", fstart.ToString(ni));
            Helper.addElement(refDocument, targetElement, "End", fend.ToString(ni));
            Helper.addElement(refDocument, targetElement, "Title", ftitle);
            Helper.addElement(refDocument, targetElement, "Color", fcolor.ToArgb().ToString(ni));
        }

        public void fromXML(XmlElement element)
        {
            fstart = Helper.getElementIntValue(element, "Start");
            fend = Helper.getElementIntValue(element, "End");
            ftitle = Helper.getElementValue(element, "Title");
            fcolor = Color.FromArgb(Helper.getElementIntValue(element, "Color"));
        }

        /// <summary>
        /// Layout: message type, a short version, start, end, title string, then the colour int.
        /// fromBinary reads the values back in this exact order.
        /// </summary>
        public BinMsgIOV2 toBinary()
        {
            BinMsgIOV2 msg = new BinMsgIOV2();

            msg.initWriter();
            msg.writeMessageType(BinMessageType.MSG_TRAINING_COOLDOWN);
            msg.writeShortValue(Common.BinaryExportVersion);
            msg.writeIntValue(fstart);
            msg.writeIntValue(fend);
            msg.writeStringValue(ftitle);
            msg.writeIntValue(fcolor.ToArgb());

            return msg;
        }

        /// <summary>
        /// A wrong type or a version below 10000 returns false and changes no field. The message is
        /// disposed in every case, so callers must not use it again.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool fromBinary(BinMsgIOV2 msg)
        {
            msg.reset();

            if (msg.getMessageType() == BinMessageType.MSG_TRAINING_COOLDOWN)
            {
                short incVersion = msg.getShortValue();

                if (incVersion >= 10000)
                {
                    fstart = msg.getIntValue();
                    fend = msg.getIntValue();
                    ftitle = msg.getStringValue();
                    fcolor = Color.FromArgb(msg.getIntValue());

                    msg.Dispose();
                    return true;
                }
            }

            msg.Dispose();
            return false;
        }

        public int Start
        {
            get { return fstart; }
            set { fstart = value; }
        }

        public int End
        {
            get { return fend; }
            set { fend = value; }
        }

        public String Title
        {
            get { return ftitle; }
            set { ftitle = value; }
        }

        public Color MarkerColor
        {
            get { return fcolor; }
            set { fcolor = value; }
        }

    }
}
