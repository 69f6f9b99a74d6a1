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
            // Math.Min with 0 gives at most 0: a read count of 5 yields 0, and -3 yields -3.
            return Math.Min(0, ReadCount());
        }

        public void SetBusy()
        {
            // Marks the shared state busy in place; Release hands that shared state back.
            GetShared().busy = true;
        }

        public void Release()
        {
            ReleaseShared(GetShared());
        }
    }
}
