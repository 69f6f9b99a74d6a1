using System;
using System.Data.SQLite;
using System.Globalization;
using System.Xml;
using PELLERIX.Common;
using PELLERIX.Binary;

namespace GARVATRO.Database
{
    /// <summary>
    /// <para>Description: Internal class to handle a training recovery information</para>
    /// </summary>
    public class ContinuedTraining
    {
        public ContinuedTraining()
        {
            // Construction fails unless the shared Common state has been initialized first, so
            // this record cannot be created before the program's start-up routine runs.
            if (!Common.Initialized)
                throw new Exception("NOT INITIALIZED!"); 

            // The UTC value is derived from the local time here, so the two fields start out
            // describing the same instant.
            fcreated = DateTime.Now;
            fcreatedUTC = fcreated.ToUniversalTime();
            fstartIndex = 0;
            fdistance = 0;
        }

        #region public

        /// <summary>
        /// Function exports this instance info into XML.
        /// </summary>
        /// <param name="targetElement">Inherited in XmlElement type.</param>
        /// <param name="refDocument">Inherited in XmlDocument type.</param>
        public void toXml(XmlElement targetElement, XmlDocument refDocument)
        {
            // A fixed "." separator keeps the exported numbers readable on machines whose culture
            // uses a comma, e.g. 12.5 instead of 12,5.
            NumberFormatInfo ni = new NumberFormatInfo();
            ni.NumberDecimalSeparator = ".";

            // Both times are written to whole seconds without a zone marker, so fractions of a
            // second are lost on a round trip.
            Helper.addElement(refDocument, targetElement, "Created", this.fcreated.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            Helper.addElement(refDocument, targetElement, "CreatedUTC", fcreatedUTC.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            Helper.addElement(refDocument, targetElement, "StartIndex", this.fstartIndex.ToString(ni));
            Helper.addElement(refDocument, targetElement, "StartDistance", this.fdistance.ToString(ni));
        }
        /// <summary>
        /// Function import this instance info from XML.
        /// </summary>
        /// <param name="element">Inherited in XmlElement type.</param>        
        public void fromXML(XmlElement element)
        {
            string strUTC; 
            fcreated = Convert.ToDateTime(Helper.getElementValue(element, "Created"), CultureInfo.InvariantCulture);

            // Older XML without a CreatedUTC element gets its UTC time rebuilt from the local time
            // in the else branch.
            strUTC = Helper.getElementValue(element, "CreatedUTC");
            if (strUTC != "")
            {
                fcreatedUTC = Convert.ToDateTime(strUTC, CultureInfo.InvariantCulture);
            }
            else
            {
                fcreatedUTC = fcreated.ToUniversalTime();
            }

            fstartIndex = Helper.getElementIntValue(element, "StartIndex");
            fdistance = Helper.getElementDoubleValue(element, "StartDistance");
        }

        /// <summary>
        /// Creates message in binary format.
        /// </summary>
        /// <returns>
        /// The method returns received message.
        /// </returns>
        public BinMsgIOV2 toBinary()
        {
            // Field order in the message is the wire format: fromBinary reads the same values in
            // this exact order, so both must change together.
            BinMsgIOV2 msg = new BinMsgIOV2();
            msg.initWriter();
            msg.writeMessageType((short)Enums.MESSAGE_TYPE.UserContTrainingEvent);
            msg.writeShortValue(Common.BinaryExportVersion);
            // Only the UTC time is sent; the receiver rebuilds the local time through the
            // CreatedUTC setter.
            msg.writeStringValue(fcreatedUTC.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));                               // Created
            msg.writeIntValue(fstartIndex);                                                                  // StartIndex
            // The distance is narrowed to float, so the value read back can differ slightly from
            // the double that was stored.
            msg.writeFloatValue((float)fdistance);                                                           // StartDistance

            return msg;
        }
        /// <summary>
        /// Interpretate binary received message.
        /// </summary>
        /// <param name="msg">BinMsgIOV2 Message</param>
        /// <returns>If the message was of the desired format, the method returns True. Otherwise returns False.</returns>
        public bool fromBinary(BinMsgIOV2 msg)
        {
            // The read position is rewound first, so the same message can be parsed again and
            // always starts at the type field.
            msg.reset();

            if (msg.getMessageType() == (short)Enums.MESSAGE_TYPE.UserContTrainingEvent)
            {
                // Versions below 10000 are rejected and the record is left unchanged; the version
                // value itself is not kept.
                if (msg.getShortValue() >= 10000)
                {
                    // The property setter is used on purpose so the local time is recomputed from
                    // the received UTC time.
                    CreatedUTC = Convert.ToDateTime(msg.getStringValue(), CultureInfo.InvariantCulture);
                    fstartIndex = msg.getIntValue();                                                        // StartIndex
                    fdistance = msg.getFloatValue();                                                        // StartDistance

                    return true;
                }
            }

            return false;
        }

        #region Properties
        /// <summary>
        /// <para>(DateTime) Date time of the training recovery in the client (local) time</para>
        /// </summary>
        public DateTime Created
        {
            get { return fcreated; }
            set
            {
                fcreated = value;
                fcreatedUTC = fcreated.ToUniversalTime();
            }
        }
        /// <summary>
        /// <para>(DateTime) Date time of the training recovery in the UTC time</para>
        /// </summary>
        public DateTime CreatedUTC
        {
            get { return fcreatedUTC; }
            set
            {
                fcreatedUTC = value;
                fcreated = fcreatedUTC.ToLocalTime();
            }
        }
        /// <summary>
        /// <para>(Integer) Start index the training recovery from samples</para>
        /// </summary>
        public int StartIndex
        {
            get { return fstartIndex; }
            set
            {
                fstartIndex = value;
            }
        }
        /// <summary>
        /// <para>(Double) Distance the training recovery from samples</para>
        /// </summary>
        public double StartDistance
        {
            get { return fdistance; }
            set
            {
                fdistance = value;
            }
        }
        #endregion

        #endregion

        #region internal
        /// <summary>
        /// Sets only the local time without touching the UTC field, so a caller loading both values
        /// from storage must also call setCreatedUTCRaw.
        /// </summary>
        internal void setCreatedRaw(DateTime dt) 
        {
            fcreated = dt;
        }
        internal void setCreatedUTCRaw(DateTime dt) 
        {
            fcreatedUTC = dt;
        }
        #endregion

        private DateTime fcreated;
        private DateTime fcreatedUTC;
        private int fstartIndex;
        private double fdistance;
    }
}
