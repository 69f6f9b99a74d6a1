/*
 * Holds a value, three bytes, a six-byte buffer and a change flag, all read-only from outside, and
 * forwards key requests to a controller. The key calls turn the int into KeyMasks and pass it on
 * only while isConnected is true and keyController is non-null. Otherwise they do nothing, and
 * IsKeyActive reports false.
 */
using PELLERIX.BrilaNo;

namespace GARVATRO.Device
{
    public partial class PivotObject
    {
        private int value;
        private byte firstByte;
        private byte secondByte;
        private byte thirdByte;
        /// <summary>
        /// Allocated once at six bytes. Data hands out this same array, so a caller who changes its
        /// elements changes this object's buffer.
        /// </summary>
        private byte[] data = new byte[6];
        private bool changed;
        /// <summary>
        /// The console whose keys this object drives, and whether it is connected; the key calls
        /// below act only when both are set.
        /// </summary>
        public bool isConnected;
        public ZalvevexDevice2 keyController;

        public int Value
        {
            get { return this.value; }
        }

        public byte FirstByte
        {
            get { return this.firstByte; }
        }

        public byte SecondByte
        {
            get { return this.secondByte; }
        }

        public byte ThirdByte
        {
            get { return this.thirdByte; }
        }

        public byte[] Data
        {
            get { return this.data; }
        }

        /// <summary>
        /// Returns the change flag and clears it.
        /// </summary>
        public bool TakeChanged()
        {
            // Read-then-clear: a second call returns false until the flag is set again.
            bool result = this.changed;
            this.changed = false;
            return result;
        }

        public void AddActiveKey(int key)
        {
            if (this.isConnected)
            {
                if (this.keyController != null)
                {
                    // The int is cast to KeyMasks without a range check, so any number is passed
                    // through.
                    this.keyController.addActiveKey((KeyMasks)key);
                }
            }
        }

        public void RemoveActiveKey(int key)
        {
            if (this.isConnected)
            {
                if (this.keyController != null)
                {
                    this.keyController.removeActiveKey((KeyMasks)key);
                }
            }
        }

        public bool IsKeyActive(int key)
        {
            if (this.isConnected)
            {
                if (this.keyController != null)
                {
                    return this.keyController.isKeyActive((KeyMasks)key);
                }
            }
            // The same false is returned when disconnected, so callers cannot tell an inactive key
            // from a missing controller.
            return false;
        }
    }
}
