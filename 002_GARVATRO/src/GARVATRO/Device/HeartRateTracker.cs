/*
 * Singleton that finds Bluetooth LE heart-rate sensors and keeps a list of opened sensor details.
 * A long-running background task calls DoWork on every opened detail about every 100 ms. It drops
 * details whose State reads -2. The list is shared between that task and the Open and Close calls,
 * guarded by one mutex. Shutdown sets a flag and waits until the task has closed every remaining
 * detail and cleared the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using PELLERIX.BLE;

namespace GARVATRO.Device
{
    public class HeartRateTracker
    {
        #region Displayed data

        /// <summary>
        /// Guarded by _deviceMutex, because the worker task iterates it while callers add or close
        /// entries.
        /// </summary>
        private List<HeartRateDetail> _devices;

        #endregion

        #region Internal

        static private HeartRateTracker _instance = null;

        /// <summary>
        /// Starts true, is set false when the worker begins, and is set true again after its final
        /// cleanup. Shutdown polls it.
        /// </summary>
        private bool _terminated;
        private bool _terminate;

        private Task _task;

        private Mutex _deviceMutex;

        #endregion

        #region Construction

        /// <summary>
        /// The worker is started last, so the list, the flags and the mutex all exist before it
        /// first runs.
        /// </summary>
        private HeartRateTracker() 
        {
            // Object
            BLEDevice.Initialize();
            _devices = new List<HeartRateDetail>();
  
            _terminated = true;
            _terminate = false;

            // Mutex
            _deviceMutex = new Mutex();

            // Tasks
            _task = Task.Factory.StartNew(this.Worker, TaskCreationOptions.LongRunning);
        }

        public static HeartRateTracker Instance
        {
            get
            {
                // The tracker is created on the first access to Instance.
                if (_instance == null)
                {
                    _instance = new HeartRateTracker();
                }
                return _instance;
            }
        }
        

        /// <summary>
        /// Must follow a use of Instance, since it works on _instance. It sets the stop flag and
        /// then polls every 10 ms until the worker reports that it has finished.
        /// </summary>
        public static void Shutdown()
        {
            _instance._terminate = true;
            if (!_instance._terminated)
            {
                do
                {
                    Thread.Sleep(10);
                }
                while (!_instance._terminated);
            }

            _instance._task = null;
            
        }



        #endregion

        #region Device

        // Query/Create device details

        public List<HeartRateInfo> GetHeartRateSensors()
        {
            // Query bluetooth devices
            List<BTDeviceInfo> btDevs = BLEDevice.GetBTDevices();
            HeartRateInfo          hrDev;

            List<HeartRateInfo>    res;
            

            res = new List<HeartRateInfo>();

            // All BLE interfaces are fetched once and then searched for every Bluetooth device.
            List<BLEDeviceInfo> bleDevs = new List<BLEDeviceInfo>(BLEDevice.GetBLEDevices());

            string btMac;
            bool   hasElnerioService;

            foreach (BTDeviceInfo d in btDevs)
            {
                // Only hardware IDs starting with BTHLE are considered as low-energy candidates.
                if (d.HardwareId.StartsWith("BTHLE"))
                {
                    hrDev = null;
                    hasElnerioService = false;

                    // Takes the text after the last underscore as the MAC. For example,
                    // "BTHLE\Dev_001122334455" yields "001122334455". With no underscore,
                    // LastIndexOf gives -1 and the whole ID is used.
                    btMac = d.HardwareId.Substring(d.HardwareId.LastIndexOf("_") + 1);

                    foreach (BLEDeviceInfo e in bleDevs)
                    {
                        // Matching is case-insensitive containment of the MAC in the interface
                        // path, so one device can match several interfaces.
                        if (e.DevicePath.ToLower().Contains(btMac.ToLower()))
                        {
                            if(e.IsHeartRateService)
                            {
                                hrDev = new HeartRateInfo();
                                hrDev.ID         = btMac;
                                hrDev.Name       = d.Name;
                                hrDev.HardwareID = d.HardwareId;
                            }

                            // A ELNERIO service on any matching interface rejects the device,
                            // even if a heart-rate service was already found on another one.
                            if (e.IsELNERIOService)
                            {
                                hasElnerioService = true;
                                break;
                            }
                        }
                    }

                    // Add only if it is not a ELNERIO Bluetooth module
                    if (null != hrDev && !hasElnerioService)
                    {
                        res.Add(hrDev);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Creates and registers a detail even when no Bluetooth device matches; the name is then
        /// left as the detail sets it. The ID comparison here is case-sensitive. IDs from
        /// GetHeartRateSensors come from the same substring, so they match. Opening the same ID
        /// twice adds two entries.
        /// </summary>
        public HeartRateDetail OpenDevice(string id)
        {
            HeartRateDetail res = new HeartRateDetail(id);
            

            // Try to retrieve name
            foreach (BTDeviceInfo d in BLEDevice.GetBTDevices())
            {
                if (d.HardwareId.StartsWith("BTHLE"))
                {
                    if (d.HardwareId.Substring(d.HardwareId.LastIndexOf("_") + 1) == id)
                    {
                        res.Name = d.Name;
                        break;
                    }
                }
            }

            // Add
            _deviceMutex.WaitOne();
            _devices.Add(res);
            _deviceMutex.ReleaseMutex();
            
            return res;
        }

        public void CloseDevice(string id)
        {
            // Closes only the first entry with this ID and does not remove it. Entries leave the
            // list only in the worker, once their State reads -2.
            _deviceMutex.WaitOne();
            foreach (HeartRateDetail d in _devices)
            {
                if (d.ID == id)
                {
                    d.Close(false);
                    break;
                }
            }
            _deviceMutex.ReleaseMutex();
        }

        public void CloseAllDevices()
        {
            _deviceMutex.WaitOne();
            foreach (HeartRateDetail d in _devices)
            {
                d.Close(false);
            }
            _deviceMutex.ReleaseMutex();
        }

        #endregion

        #region Worker

        private void Worker()
        {
            List<HeartRateDetail> cleanUp = new List<HeartRateDetail>();

            _terminated = false;
            while (!_terminate)
            {
                cleanUp.Clear();
                // The mutex is held for the whole pass, so OpenDevice and the Close methods block
                // while DoWork runs on every device.
                _deviceMutex.WaitOne();
                
                try
                {
                    foreach (HeartRateDetail d in _devices)
                    {
                        // An exception here ends the pass early and skips the removals. The catch
                        // swallows it, and the next pass starts with a cleared cleanUp list and
                        // retries every device.
                        d.DoWork();

                        if (d.State == -2)
                        {
                            cleanUp.Add(d);
                        }
                    }

                    // Removal happens after the enumeration because changing a List during foreach
                    // throws.
                    foreach (HeartRateDetail d in cleanUp)
                    {
                        _devices.Remove(d);
                    }
                }
                catch (Exception)
                {
                    // Do nothing
                }
                _deviceMutex.ReleaseMutex();
                // Sleeping after the release gives other threads a window to take the mutex
                // between passes.
                Thread.Sleep(100);
            }

            // Shutdown all remaining devices
            _deviceMutex.WaitOne();
            // Remaining devices are closed with true here, unlike the false used by CloseDevice
            // and CloseAllDevices.
            foreach (HeartRateDetail d in _devices)
            {
                d.Close(true);
            }

            _devices.Clear();
            _deviceMutex.ReleaseMutex();

            // Set only after the list is cleared and the mutex is released, so Shutdown returns
            // after cleanup is complete.
            _terminated = true;
        }

        #endregion
    }
}
