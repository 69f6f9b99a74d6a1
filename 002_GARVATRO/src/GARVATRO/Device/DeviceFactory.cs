using PELLERIX.BrilaNo;

namespace GARVATRO.Device
{
    public partial class DeviceFactory
    {
        /// <summary>
        /// Forwards the progress of a running device search.
        /// </summary>
        /// <param name="progress">Current progress value.</param>
        public static void notifi_searchDeviceProgress(int progress)
        {
            // Progress is passed on unchanged; no range check is made here, so the emitted value's
            // range is whatever the caller sends.
            DeviceFactory.Instance.emitProgress(progress);
        }

        /// <summary>
        /// Forwards the end of a device search on a port.
        /// </summary>
        /// <param name="result">Search result.</param>
        /// <param name="port">Port the device was found on.</param>
        public static void notifi_searchDeviceEnd(int result, int port)
        {
            // The int result is passed on without validation.
            DeviceFactory.Instance.emitSearchDeviceEnd(result, port);
        }

        /// <summary>
        /// Like the port search end, but for a Bluetooth search; it carries the found address and
        /// whether the device is a smart one.
        /// </summary>
        public static void notifi_searchBTDeviceEnd(int result, long addr, bool isSmart)
        {
            DeviceFactory.Instance.emitSearchBTDeviceEnd(result, addr, isSmart);
        }
    }
}
