using System;
using System.Data.SQLite;
using System.Globalization;
using PELLERIX.Common;
using PELLERIX.Binary;

namespace GARVATRO.Database
{
    /// <summary>
    /// <para>Description: Information about user weight</para>
    /// </summary>
    public class UserWeight
    {
        #region Constructor
        public UserWeight()
        {
            // An ID of -1 marks a record that has not come from the database; Valid tests for it.
            this.fid = -1;
        }
        #endregion

        #region Methods

        /// <summary>
        /// The raw setters bypass the Time and TimeUTC properties so stored values are taken as
        /// they are, with no conversion between zones.
        /// </summary>
        internal void setTimeRaw(DateTime dt)
        {
            fdt = dt;
        }
        internal void setTimeUTCRaw(DateTime dt)
        {
            fdtUTC = dt;
        }

        #endregion

        #region Properties
        /// <summary>
        /// <para>(Boolean) flag if current instance is valid and initialized from XML e.g.</para>
        /// </summary>
        public bool Valid
        {
            // Any ID of 0 or above counts as valid here, unlike UserTrainingSettings, which
            // requires an ID above 0.
            get { return fid > -1; }
        }
        /// <summary>
        /// <para>(Integer) ID filed from database, must not to be changed</para>
        /// </summary>
        public int ID
        {
            get { return fid; }
            set { fid = value; }
        }
        /// <summary>
        /// <para>(Integer) Parent record ID from the database, must not to be changed</para>
        /// </summary>
        public int UserID
        {
            get { return fuserID; }
            set { fuserID = value; }
        }
        /// <summary>
        /// <para>(DateTime) Date time in local (client) time</para>
        /// </summary>
        public DateTime Time
        {
            // Setting either time property overwrites the other with the converted value, so the
            // last one assigned wins.
            get{ return fdt; }
            set
            {
                fdt = value;
                fdtUTC = fdt.ToUniversalTime();
            }
        }
        /// <summary>
        /// <para>(DateTime) Date time in UTC time</para>
        /// </summary>
        public DateTime TimeUTC
        {
            get { return fdtUTC; }
            set
            {
                fdtUTC = value;
                fdt = fdtUTC.ToLocalTime();
            }
        }
        /// <summary>
        /// <para>(Double) User weight.</para>
        /// </summary>
        public double Weight
        {
            get { return fweight; }
            set { fweight = value; }
        }
        #endregion

        /// <summary>
        /// The message carries only time and weight; ID and UserID are not part of it and stay
        /// unchanged on import.
        /// </summary>
        public BinMsgIOV2 toBinary()
        {
            BinMsgIOV2 msg = new BinMsgIOV2();
            msg.initWriter();
            msg.writeMessageType((short)Enums.MESSAGE_TYPE.UserWeightEvent);
            msg.writeShortValue(Common.BinaryExportVersion);
            // The time is sent as UTC text to whole seconds, and the weight below is narrowed to
            // float.
            msg.writeStringValue(fdtUTC.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));                                    // Time
            msg.writeFloatValue((float)fweight);                                                             // Weight
            return msg;
        }

        public bool fromBinary(BinMsgIOV2 msg)
        {
            msg.reset();

            if (msg.getMessageType() == (short)Enums.MESSAGE_TYPE.UserWeightEvent)
            {
                // A version below 10000 leaves the record unchanged and returns false.
                if (msg.getShortValue() >= 10000)
                {
                    // Using the TimeUTC setter keeps the local time consistent with the received
                    // value.
                    TimeUTC = Convert.ToDateTime(msg.getStringValue(), CultureInfo.InvariantCulture);                                     // Time
                    fweight = msg.getFloatValue();                                                          // Weight

                    return true;
                }
            }

            return false;
        }

        #region variables
        private int fid;
        private int fuserID;
        private DateTime fdt;
        private DateTime fdtUTC;
        private double fweight;

        #endregion
    }
}
