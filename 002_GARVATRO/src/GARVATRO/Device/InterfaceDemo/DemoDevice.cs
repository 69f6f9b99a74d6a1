/*
 * Holds the settings and readings of a demo device as plain properties, with no behaviour of its
 * own. Some properties have public setters for callers to fill in. The state flags, Value6 to
 * Value9, Value16 to Value20 and ExtraValue have private setters.
 */
using System;
using PELLERIX.BrilaNo;
using static GARVATRO.Device.Common;

namespace GARVATRO.Device.InterfaceDemo
{
    public class DemoDevice
    {
        #region Property

        /// <summary>
        /// Outside code can read this flag, but only this class may change it.
        /// </summary>
        public bool IsActive { get; private set; }

        public DeviceType Type { get; set; }

        public int Id { get; set; }

        public int Handle { get; set; }

        public bool IsEnabled { get; private set; }

        public double Value1 { get; set; }

        public double Value2 { get; set; }

        public double Value3 { get; set; }

        public double Value4 { get; set; }

        public double Value5 { get; set; }

        public double Value6 { get; private set; }

        public double Value7 { get; private set; }

        public double Value8 { get; private set; }

        public double Value9 { get; private set; }

        public double Value10 { get; set; }

        public double Value11 { get; set; }

        public double Value12 { get; set; }

        public double Value13 { get; set; }

        public double Value14 { get; set; }

        public double Value15 { get; set; }

        public double Value16 { get; private set; }

        public double Value17 { get; private set; }

        public double Value18 { get; private set; }

        public double Value19 { get; private set; }

        public double Value20 { get; private set; }

        public bool Started { get; set; }

        public bool Stopped { get; set; }

        public double ExtraValue { get; private set; }

        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// The constructor does nothing, so every property starts at its type's default value, such
        /// as false or 0.
        /// </summary>
        public DemoDevice()
        {
        }
        #endregion
    }
}
