/*
 * Holds one named configuration entry as plain data: an integer ID, a name, an integer type and
 * three value slots for an integer, a floating-point number and text.
 */
using System;

namespace GARVATRO.Database
{
    public class ConfigValue
    {
        private int fID;
        private String fname;
        /// <summary>
        /// Nothing in this class checks Type or ties it to which of the three value slots is
        /// filled.
        /// </summary>
        private int ftype;
        private int fintVal;
        private double ffloatVal;
        private String ftextVal;

        public ConfigValue() : base() { }

        public int ID
        {
            get { return fID; }
            set { fID = value; }
        }

        public String Name
        {
            get { return fname; }
            set { fname = value; }
        }

        public int Type
        {
            get { return ftype; }
            set { ftype = value; }
        }

        public int IntVal
        {
            get { return fintVal; }
            set { fintVal = value; }
        }

        public double FloatVal
        {
            get { return ffloatVal; }
            set { ffloatVal = value; }
        }

        public String TextVal
        {
            get { return ftextVal; }
            set { ftextVal = value; }
        }
    }
}
