/*
 * Reports a count clamped at zero, and marks busy or releases the shared object that GetShared
 * returns.
 */
using System;

namespace GARVATRO.Device
{
    public partial class ErgoDevice2
    {
        public bool SaveToFile(string filename)
        {
            return true;
        }

        public int GetCount()
        {
            // A negative read count gives 0.
            return Math.Max(0, ReadCount());
        }

        /// <summary>
        /// Sets the busy flag on whatever GetShared returns.
        /// </summary>
        public void SetBusy()
        {
            GetShared().busy = true;
        }

        public void Release()
        {
            ReleaseShared(GetShared());
        }
    }
}
