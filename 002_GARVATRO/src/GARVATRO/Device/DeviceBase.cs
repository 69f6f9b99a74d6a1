namespace GARVATRO.Device
{
    /// <summary>
    /// A device of the factory as its host sees it: the handle that every per-handle getter and
    /// setter of DeviceFactory takes, and the device ID it was added with.
    /// </summary>
    public class DeviceBase
    {
        private int handle;
        private int deviceID;

        public DeviceBase(int handle, int deviceID)
        {
            this.handle = handle;
            this.deviceID = deviceID;
        }

        public int Handle
        {
            get { return this.handle; }
        }

        public int DeviceID
        {
            get { return this.deviceID; }
        }
    }
}
