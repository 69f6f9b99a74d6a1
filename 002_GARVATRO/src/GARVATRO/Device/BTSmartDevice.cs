/*
 * Bridges a Bluetooth LE exercise bike and a heart-rate sensor to a text command protocol. The
 * constructor starts a long-running worker task. The worker finds the services whose device path
 * contains the hex port address, reads identity strings from the device information service and
 * subscribes to notifications. While connected, it writes any pending target power and integrates
 * speed, distance, time and energy. Notification handlers store the latest readings and refresh
 * the last-read time the worker uses to detect silence, while callers pass commands to WriteFile
 * and collect one queued answer per command with ReadFile.
 */
using static GARVATRO.Device.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PELLERIX;
using PELLERIX.BLE;

namespace GARVATRO.Device
{
    /// <summary>
    /// Holds at most one bike connection and one heart-rate connection, both null while
    /// disconnected; they are disposed and cleared only by close and by the failed-init branch of
    /// the worker.
    /// </summary>
    public class BTSmartDevice : IDisposable
    {
        #region private

        /// <summary>
        /// The value is in DateTime ticks of 100 ns, so 100,000,000 ticks is 10 s; a longer gap
        /// since the last notification of any kind makes the worker close and reconnect.
        /// </summary>
        const int minTimeForUpdate = 100000000;     // 10 seconds
        /// <summary>
        /// Consecutive failed power writes tolerated; the sixth failure in a row makes retryCount
        /// exceed this and the worker closes the connection.
        /// </summary>
        const int maxFailedWriteAttempts = 5;

        /// <summary>
        /// Multiplies current power times seconds when building _energy, which ST and ES1 report
        /// divided by 1000. Example: 100 W for 10 s adds 4.0 * 100 * 10 = 4000, reported as 4.
        /// </summary>
        double _kjFactor = 4.0;
        /// <summary>
        /// Speed in km/h at 60 rpm; speed scales linearly with rpm, so 90 rpm gives 1.5 * 21.3 =
        /// 31.95 km/h.
        /// </summary>
        double _normSpeed60RPM = 21.3;

        /// <summary>
        /// Last power the device accepted, set by a successful write or by the power notification;
        /// the worker writes _newPower whenever the two differ.
        /// </summary>
        int _power;
        /// <summary>
        /// Requested target, changed by PW in CM mode; it starts at 25, the same value init writes,
        /// so no extra write follows init until a different target arrives.
        /// </summary>
        int _newPower;
        double _currentpower;
        /// <summary>
        /// Cadence with one decimal, taken from the RPM notification.
        /// </summary>
        double _rpm;
        int _pulse;
        /// <summary>
        /// Tick time of the previous initialised worker pass; the difference to now is the interval
        /// that gets integrated.
        /// </summary>
        long lastCalculation;
        double _timeInSeconds;
        double _energy;
        double _speed;
        double _distance;
        double _distanceOffset;
        /// <summary>
        /// Override in tenths of km/h sent to the device instead of the computed speed; -1 turns it
        /// off. _speedOverrideSet holds the last value sent so each override is written once.
        /// </summary>
        int _speedOverride = -1;
        int _speedOverrideSet = -1;
        int _brakeLevel;

        /// <summary>
        /// Set by CM and cleared by RS; integration and PW target changes happen only while it is
        /// set.
        /// </summary>
        bool inCM;

        #region properties

        /// <summary>
        /// Identity strings from the device information service: _ca from the model number, _sn
        /// from the serial number, _id from the hardware revision and _ve from the software
        /// revision.
        /// </summary>
        string _id;
        string _ca;
        string _ve;
        string _sn;
        /// <summary>
        /// Empty until the bike service connects, after which it holds the name the device reports.
        /// </summary>
        string _deviceName = "";
        string _deviceType;

        /// <summary>
        /// Six bytes; ButtonsNotification copies at most this many and KRE reports them.
        /// </summary>
        byte[] _buttonStates;
        /// <summary>
        /// Set by every button notification and cleared when KRE reports, so KRE answers " 1" only
        /// for a change since the previous KRE.
        /// </summary>
        bool _newButtonStates;

        /// <summary>
        /// Raw status bits from the notification; ES1 maps bits 0 and 1 to its watt field.
        /// </summary>
        UInt32 _statusFlags;

        /// <summary>
        /// Tick time of the latest notification from either device; the worker compares it against
        /// minTimeForUpdate.
        /// </summary>
        long _lastRead;
        long _lastWrite;

        #endregion

        Queue<string> inputQueue;
        /// <summary>
        /// Receives one answer per WriteFile call, including an empty string when the command is
        /// too short or init has not finished; ReadFile drains it in order.
        /// </summary>
        Queue<string> outputQueue;
        string lastCmd;

        Task worker;
        bool standby;
        /// <summary>
        /// canWork keeps the worker loop running, working is true while the loop runs, and initDone
        /// is true only between a complete init and the next close.
        /// </summary>
        bool canWork;
        bool working;
        bool initDone;

        #endregion

        #region implementation

        /// <summary>
        /// Runs on the long-running task for the life of the object. Each pass connects the bike
        /// and heart-rate services if either is missing, writes any pending target power, and
        /// integrates speed, distance, time and energy. An exception closes both devices, so the next
        /// pass runs init again. The loop ends when canWork is cleared, and working is then set
        /// false so disposeManaged can stop waiting.
        /// </summary>
        private void workerExec()
        {
            working = true;

            // Counts consecutive failed power writes; it is zeroed at each init and after each
            // successful write.
            int retryCount = 0;

            while (canWork)
            {
                try
                {
                    // ##################### init: ####################
                    if (_kettlerDevice == null || _hrDevice == null)
                    {
                        retryCount = 0;
                        initDone = false;

                        DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "Init BLE Device");

                        PELLERIX.BLE.BLEDevice deviceInformationService = null;
                        // The address as uppercase hex without leading zeros, for example 0x1A2B
                        // gives "1A2B"; both sides are lowercased before matching, so every
                        // service path of that device is found.
                        string portString = _portAddress.ToString("X");
                    
                        List<PELLERIX.BLE.BLEDeviceInfo> list = new List<PELLERIX.BLE.BLEDeviceInfo>(PELLERIX.BLE.BLEDevice.GetBLEDevices());

                        // Becomes true only when the identity strings are read, so init does not
                        // complete without a readable device information service, even if both
                        // other services connected.
                        bool success = false;
    
                        // Each failure branch below uses break, which leaves this loop and skips
                        // the remaining services; the check after the loop then disposes whatever
                        // was opened.
                        foreach (PELLERIX.BLE.BLEDeviceInfo item in list)
                        {
                            if (item.DevicePath.ToLower().Contains(portString.ToLower()))
                            {
                                if (item.IsDeviceInformationService)
                                {
                                    DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "Found Device Information service");
                                    deviceInformationService = new BLEDevice(item);
                                    if (deviceInformationService.Connected)
                                    {
                                        if (deviceInformationService.Services.Count > 0)
                                        {
                                            // Only the first service of the device information
                                            // device is read.
                                            PELLERIX.BLE.BLEGattService service = deviceInformationService.Services[0];

                                            BLEUUID uuid;
                                            byte[] data;

                                            uuid = BLEUUID.FromShort((ushort)BLE_17.UUIDs.ModelNumberString);
                                            data = service.GetCharacteristic(uuid).GetValue(false);
                                            _ca = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                                            uuid = BLEUUID.FromShort((ushort)BLE_17.UUIDs.SerialNumberString);
                                            data = service.GetCharacteristic(uuid).GetValue(false);
                                            _sn = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                                            uuid = BLEUUID.FromShort((ushort)BLE_17.UUIDs.HardwareRevisionString);
                                            data = service.GetCharacteristic(uuid).GetValue(false);
                                            _id = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                                            uuid = BLEUUID.FromShort((ushort)BLE_17.UUIDs.SoftwareRevisionString);
                                            data = service.GetCharacteristic(uuid).GetValue(false);
                                            // The software revision is read after a null check;
                                            // with no data, _ve keeps its previous value, which is
                                            // null before the first success.
                                            if (data != null)
                                                _ve = System.Text.Encoding.UTF8.GetString(data, 0, data.Length).Replace(".", "");
                                            // At most 8 digits; a shorter revision is kept whole.
                                            if (_ve != null && _ve.Length > 8)
                                                _ve = _ve.Substring(0, 8);

                                            success = true;
                                        }
                                    }
                                    else
                                    {
                                        DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "Device Information connection failed");
                                        break;
                                    }
                                }
                                else if (item.IsKETTLERService)
                                {
                                    DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "Found KETTLER service");

                                    _kettlerDevice = new BLEKETTLERDevice(item);

                                    if (_kettlerDevice.Connected)
                                    {
                                        _deviceName = _kettlerDevice.DeviceName;
                                        _deviceType = _kettlerDevice.DeviceType;

                                        // Writes and subscriptions start only after secured read
                                        // access is granted; a refusal ends the scan.
                                        if (_kettlerDevice.SecuredCommand(PELLERIX.BLE.KETTLERSecuredCommands.SecuredReadAccess))
                                        {
                                            // The steps are chained: each runs only if all earlier
                                            // ones succeeded, and HasWriteError is checked after
                                            // every write. The order is power 25, brake level 1,
                                            // power 25 again, then notifications for RPM, power,
                                            // current power, status flags and buttons.
                                            bool noError = true;

                                            // _power is set before the write so it matches the
                                            // default _newPower of 25, and the worker sees nothing
                                            // to write after init.
                                            _power = 25;
                                            _kettlerDevice.Power = _power;

                                            if (_kettlerDevice.HasWriteError)
                                                noError = false;
                                            else
                                                _kettlerDevice.BrakeLevel = 1;

                                            if (_kettlerDevice.HasWriteError)
                                                noError = false;
                                            else if (noError)
                                                _kettlerDevice.Power = _power;

                                            if (_kettlerDevice.HasWriteError)
                                                noError = false;
                                            else if (noError)
                                                if (_kettlerDevice.RPMCharacteristic.addNotification())
                                                    noError = true;
                                                else
                                                    noError = false;

                                            if (noError)
                                            {
                                                // Each handler is attached only after its
                                                // addNotification call returned true.
                                                _kettlerDevice.RPMCharacteristic.Notification += new BLEGattValueChangedEventHandler(RPMNotification);

                                                if (_kettlerDevice.PowerCharacteristic.addNotification())
                                                    noError = true;
                                                else
                                                    noError = false;
                                            }
                                            if (noError)
                                            {
                                                _kettlerDevice.PowerCharacteristic.Notification += new BLEGattValueChangedEventHandler(PowerNotification);

                                                if (_kettlerDevice.CurrentPowerCharacteristic.addNotification())
                                                    noError = true;
                                                else
                                                    noError = false;
                                            }
                                            if (noError)
                                            {
                                                _kettlerDevice.CurrentPowerCharacteristic.Notification += new BLEGattValueChangedEventHandler(CurrentPowerNotification);

                                                if (_kettlerDevice.StatusFlagsCharacteristic.addNotification())
                                                    noError = true;
                                                else
                                                    noError = false;
                                            }
                                            if (noError)
                                            {
                                                _kettlerDevice.StatusFlagsCharacteristic.Notification += new BLEGattValueChangedEventHandler(StatusFlagsNotification);

                                                if (_kettlerDevice.ButtonsCharacteristic.addNotification())
                                                    noError = true;
                                                else
                                                    noError = false;
                                            }
                                            if (noError)
                                            {
                                                // Buttons
                                                _kettlerDevice.ButtonsCharacteristic.Notification += new BLEGattValueChangedEventHandler(ButtonsNotification);
                                            }
                                            else
                                            {
                                                DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "  KETTLER service: write or notification error");
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "  KETTLER service: Secured command failed");
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "  KETTLER service: Connection failed");
                                        break;
                                    }
                                }
                                else if (item.IsHeartRateService)
                                {
                                    DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "Found Heart rate service");

                                    _hrDevice = new BLEHeartRateDevice(item);

                                    if (_hrDevice.Connected)
                                    {
                                        if (_hrDevice.PulseCharacteristic.addNotification())
                                        {
                                            // Pulse
                                            _hrDevice.PulseCharacteristic.Notification += new BLEGattValueChangedEventHandler(HeartRateNotification);
                                        }
                                        else
                                        {
                                            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "  HR service: write or notification error");
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "  HR service: connection failed");
                                        break;
                                    }
                                }
                            }
                        }

                        // The device information connection is only needed during init, so it is
                        // disposed whether or not the reads succeeded.
                        if (deviceInformationService != null)
                            deviceInformationService.Dispose();

                        deviceInformationService = null;

                        // Init completes only when both devices were created and the identity
                        // strings were read.
                        if (_hrDevice != null && _kettlerDevice != null && success)
                        {
                            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "Init BLE Device done");
                            // The timestamps start now. Otherwise the 10 s silence check could
                            // trip at once and close the fresh connection, and the time without a
                            // connection would be integrated on the first pass.
                            _lastWrite = DateTime.Now.Ticks;
                            _lastRead = DateTime.Now.Ticks;
                            lastCalculation = DateTime.Now.Ticks;
                            initDone = true;
                        }
                        else
                        {
                            // Any partly opened device is disposed, so the next pass sees a null
                            // field and runs the whole init again.
                            if (_hrDevice != null)
                                _hrDevice.Dispose();
                            _hrDevice = null;

                            if (_kettlerDevice != null)
                                _kettlerDevice.Dispose();
                            _kettlerDevice = null;

                            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "Init BLE Device failed");

                            // A 2 s pause between init attempts.
                            Thread.Sleep(2000);
                        }
                    }
                    // ############ update running state #############
                    if (initDone)
                    {
                        // _newPower is read once, so the comparison, the write and the stored
                        // value all use the same number.
                        int p = _newPower;

                        if (p != _power)
                        {
                            _kettlerDevice.Power = p;

                            // A failed write leaves _power unchanged, so the next pass tries the
                            // same value again.
                            if (_kettlerDevice.HasWriteError)
                                retryCount++;
                            else
                            {
                                retryCount = 0;
                                // p is the value written, so a PW value that arrived after p was
                                // copied differs from _power and is written on the next pass.
                                _power = p;
                            }

                            _lastWrite = DateTime.Now.Ticks;
                        }

                        long now = DateTime.Now.Ticks;

                        // Continues only while there have been at most five consecutive failed
                        // writes and a notification arrived within 10 s. Example: a last
                        // notification 12 s ago gives 120,000,000 ticks, more than 100,000,000, so
                        // the connection is closed.
                        if (retryCount <= maxFailedWriteAttempts && (now - _lastRead) <= minTimeForUpdate)
                        {
                            long elapsed = now - lastCalculation;

                            if (inCM)
                            {
                                if (_rpm > 0.0)
                                {
                                    // Computed speed in km/h from cadence; it is stored and
                                    // integrated even while an override is being sent.
                                    double s = (_rpm / 60) * _normSpeed60RPM;

                                    int o = _speedOverride;
                                    // Example: a SpeedOverride of 250 sends 25.0 km/h once; the
                                    // computed speed is still used for distance.
                                    if (o > -1)
                                    {
                                        if (o != _speedOverrideSet)
                                        {
                                            _kettlerDevice.CurrentSpeed = (o / 10.0);
                                            _speedOverrideSet = _speedOverride;
                                        }
                                    }
                                    else if (_speed != s)
                                    {
                                        // The computed speed is sent only when it changed since
                                        // the last pass.
                                        _kettlerDevice.CurrentSpeed = s;
                                    }
                                    _speed = s;

                                    // Ticks to seconds at 10,000,000 per second. Example: 31.95
                                    // km/h for 1 s adds 31.95 / 3.6 = 8.875 m to distance.
                                    double seconds = elapsed / 10000000.0;
                                    _timeInSeconds += seconds;
                                    _distance += (s / 3.6) * seconds;
                                    _energy += _kjFactor * _currentpower * seconds;
                                }
                                else
                                {
                                    // At zero cadence a zero speed is sent once, and time,
                                    // distance and energy stop advancing.
                                    if (_speed != 0.0)
                                        _kettlerDevice.CurrentSpeed = 0.0;

                                    _speed = 0.0;
                                }
                            }
                        }
                        else
                        {
                            // After close the fields are null and initDone is false, so the next
                            // pass runs init; skipping the lastCalculation update does not matter
                            // because init resets it.
                            close();

                            Thread.Sleep(2000);

                            continue;
                        }

                        // Advanced on every initialised pass, including outside CM and at zero
                        // cadence, so those intervals are dropped and not added later.
                        lastCalculation = now;
                    }

                    // A 10 ms pause between passes.
                    Thread.Sleep(10);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("BTSmartDevice::workerExec -> " + ex.Message);
                    Trace.WriteLine(ex.StackTrace);

                    // As on a lost connection: close both devices, and init starts again.
                    close();

                    Thread.Sleep(2000);
                }
            }

            // Lets disposeManaged stop waiting.
            working = false;
        }
        /// <summary>
        /// Reports only the bike connection; the heart-rate device is not checked.
        /// </summary>
        private bool isOpen()
        {
            bool result;

            if (_kettlerDevice != null && _kettlerDevice.Connected)
                result = true;
            else
                result = false;

            return result;
        }

        #region notifications

        /// <summary>
        /// The raw value is in tenths of a revolution per minute, so 905 gives 90.5 rpm.
        /// </summary>
        private void RPMNotification(BLEDevice device, BLEGattCharacteristic characteristic, UInt16 attributeHandle, byte[] value)
        {
            _rpm = BLEDevice.ShortFromBytes(value) / 10.0;
            _lastRead = DateTime.Now.Ticks;
            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, false, "RPM: " + _rpm.ToString());
        }
        private void CurrentPowerNotification(BLEDevice device, BLEGattCharacteristic characteristic, UInt16 attributeHandle, byte[] value)
        {
            _currentpower = BLEDevice.ShortFromBytes(value);
            _lastRead = DateTime.Now.Ticks;
            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, false, "CurrentPower: " + _currentpower.ToString());
        }
        /// <summary>
        /// A device-reported power overwrites _power; if it differs from _newPower, the worker
        /// writes _newPower again on its next pass.
        /// </summary>
        private void PowerNotification(BLEDevice device, BLEGattCharacteristic characteristic, UInt16 attributeHandle, byte[] value)
        {
            _power = BLEDevice.ShortFromBytes(value);
            _lastRead = DateTime.Now.Ticks;
            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, false, "Power: " + _power.ToString());
        }
        private void StatusFlagsNotification(BLEDevice device, BLEGattCharacteristic characteristic, UInt16 attributeHandle, byte[] value)
        {
            _statusFlags = BLEDevice.IntFromBytes(value);
            _lastRead = DateTime.Now.Ticks;
            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, false, "Status flags: " + _statusFlags.ToString("X"));
        }
        /// <summary>
        /// Copies at most six bytes and logs each byte as hex without padding, so 0x05 is logged as
        /// "5".
        /// </summary>
        private void ButtonsNotification(BLEDevice device, BLEGattCharacteristic characteristic, UInt16 attributeHandle, byte[] value)
        {
            int i;
            string s = "";

            for (i = 0; i < value.Length; ++i)
            {
                if (i >= _buttonStates.Length)
                    break;

                _buttonStates[i] = value[i];

                byte b = _buttonStates[i];
                s += b.ToString("X");
            }
            _lastRead = DateTime.Now.Ticks;
            _newButtonStates = true;
            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, false, "Buttons: " + s);
        }
        private void HeartRateNotification(BLEDevice device, BLEGattCharacteristic characteristic, UInt16 attributeHandle, byte[] value)
        {
            // Bit 0 of the flags byte selects a two-byte little-endian pulse, value[1] +
            // value[2] * 256. Otherwise the pulse is the single byte value[1].
            if ((value[0] & 1) == 1)
                _pulse = value[1] + value[2] * 256;
            else
                _pulse = value[1];

            _lastRead = DateTime.Now.Ticks;
            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, false, "Pulse: " + _pulse.ToString());
        }

        #endregion

        #region destructors

        /// <summary>
        /// Stores the address and starts the worker; all connecting happens on the worker task.
        /// </summary>
        public BTSmartDevice(Int64 address)
        {
            // The BLE library is initialised before the worker enumerates any devices.
            PELLERIX.BLE.BLEDevice.Initialize();

            inputQueue = new Queue<string>();
            outputQueue = new Queue<string>();

            standby = false;
            initDone = false;
            
            _newPower = 25;
            _portAddress = address;
            _buttonStates = new byte[6];
            // Set before the task starts, so a Dispose that comes first stops it.
            canWork = true;
            // The task starts once _portAddress and _buttonStates have their values.
            worker = Task.Factory.StartNew(workerExec, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Clears canWork, then polls every 100 ms until the loop has ended before calling close;
        /// closing while the loop ran would only make the next pass connect again.
        /// </summary>
        private void disposeManaged()
        {
            canWork = false;

            if (working)
            {
                while (working)
                    Thread.Sleep(100);
            }
            GC.SuppressFinalize(this);
            close();
        }

        /// <summary>
        /// Closes both devices without stopping the worker.
        /// </summary>
        private void disposeUnmanaged()
        {
            close();
        }

        #endregion

        #endregion

        #region interface

        /// <summary>
        /// Lists paired BLE devices that expose the bike service, for use as a constructor address.
        /// </summary>
        public static List<Common.BTDevice> GetBLEDevices()
        {
            List<Common.BTDevice> result = new List<BTDevice>();

            List<PELLERIX.BLE.BTDeviceInfo> hwlist = PELLERIX.BLE.BLEDevice.GetBTDevices();
            List<PELLERIX.BLE.BLEDeviceInfo> list = PELLERIX.BLE.BLEDevice.GetBLEDevices();

            foreach (PELLERIX.BLE.BTDeviceInfo hwitem in hwlist)
            {
                if (hwitem.HardwareId.StartsWith("BTHLE"))
                {
                    // The address is the text after the last underscore of the hardware id, parsed
                    // as hex below; for example "A1B2C3" gives 0xA1B2C3 = 10597059.
                    string portAddressString = hwitem.HardwareId.Substring(hwitem.HardwareId.LastIndexOf("_") + 1);

                    foreach (PELLERIX.BLE.BLEDeviceInfo item in list)
                    {
                        if (item.DevicePath.ToLower().Contains(portAddressString.ToLower()))
                        {
                            // Devices that only offer the heart-rate service are not listed.
                            if (item.IsKETTLERService)
                            {
                                BTDevice res = new BTDevice();
                                res.IsBTSmartDevice = true;
                                res.Name = hwitem.Name;
                                res.PortAddress = (long)Convert.ToUInt64(portAddressString, 16);
                                result.Add(res);
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Disposes and clears both devices and clears initDone; while canWork is set, the worker
        /// sees the null fields and starts init again.
        /// </summary>
        public void close()
        {
            if (_hrDevice != null)
                _hrDevice.Dispose();
            _hrDevice = null;

            if (_kettlerDevice != null)
                _kettlerDevice.Dispose();
            _kettlerDevice = null;

            initDone = false;
        }
        public void setStandby(bool on)
        {
            standby = on;
        }
        /// <summary>
        /// Returns the oldest queued answer, or an empty string when none is waiting.
        /// </summary>
        public string ReadFile()
        {
            string result = "";

            if (outputQueue.Count > 0)
                result = outputQueue.Dequeue();

            return result;
        }
        /// <summary>
        /// Handles one command and queues exactly one answer for it; the first two characters, or
        /// three for ES1 and KRE, select the command case-insensitively.
        /// </summary>
        public void WriteFile(string str)
        {
            string result = "";
            string cmd = "";
            string cmd3 = "";

            // Commands need at least three characters and a completed init; otherwise result stays
            // empty and that empty string is still queued.
            if (str.Length > 2)
            {
                if (initDone)
                {
                    cmd = str.Substring(0, 2).ToUpper();

                    // A fourth character is needed before a three-letter command is recognised, so
                    // "ES1" and "KRE" work when followed by, for example, "\r\n".
                    if (str.Length > 3)
                        cmd3 = str.Substring(0, 3).ToUpper();

                    if (cmd == "ID")
                        result = _id + _deviceType + _ve + "\r\n";
                    else if (cmd == "KI")
                        result = _id + _deviceType + "\t" + _deviceName + "\r\n";
                    else if (cmd == "CA")
                        result = _ca + "\r\n";
                    else if (cmd == "VE")
                        result = _ve + "\r\n";
                    else if (cmd == "SN")
                        result = _sn + "\r\n";
                    else if (cmd == "RS")
                    {
                        // Clears CM mode and the counters. _power goes back to 25, so if _newPower
                        // differs, the worker writes _newPower again.
                        inCM = false;
                        _power = 25;

                        _distance = 0.0;
                        _timeInSeconds = 0.0;
                        _energy = 0.0;

                        _brakeLevel = 1;
                        _speed = 0.0;
                        _speedOverride = -1;
                        _speedOverrideSet = -1;

                        _distanceOffset = -1.0;
                        result = "ACK\r\n";
                    }
                    else if (cmd == "CM")
                    {
                        inCM = true;
                        result = "ACK\r\n";
                    }
                    else if (cmd == "ST")
                    {
                        // Elapsed time as minutes and seconds: 125 s gives "02:05"; minutes are
                        // not capped, so 3725 s gives "62:05".
                        int secs = (int)Math.Round(_timeInSeconds);
                        int m = secs / 60;
                        int lastm = secs - (m * 60);
                        result = m.ToString("D2") + ":" + lastm.ToString("D2");

                        // Fields are pulse, whole rpm, speed in tenths of km/h, distance in units
                        // of 100 m, power with three digits, energy / 1000, the time and current
                        // power. Example: 31.95 km/h gives 320, 8875 m gives 89 and 25 W gives
                        // "025".
                        result = String.Format("{0}\t{1}\t{2:F0}\t{3:F0}\t{4:D3}\t{5:F0}\t{6}\t{7}\r\n", _pulse, (int)(Math.Floor(_rpm)), Math.Round(_speed * 10.0), Math.Round(_distance / 100.0), _power, Math.Round(_energy / 1000.0), result, Math.Round(_currentpower));
                    }
                    else if (cmd3 == "ES1")
                    {
                        int watt = 111;

                        int secs = (int)Math.Round(_timeInSeconds);
                        int m = secs / 60;
                        int lastm = secs - (m * 60);

                        // watt is 111 by default, 511 with bit 0 set and 0 with bit 1 set; bit 1
                        // wins because it is checked last.
                        uint flags = _statusFlags;
                        if ((flags & 1) == 1)
                            watt = 511;
                        if ((flags & 2) == 2)
                            watt = 0;

                        result = m.ToString("D2") + ":" + lastm.ToString("D2");
                        // The same fields as ST, preceded by three zeros and the watt value.
                        result = String.Format("0\t0\t0\t{8}\t{0}\t{1}\t{2:F0}\t{3:F0}\t{4:D3}\t{5:F0}\t{6}\t{7}\r\n", _pulse, (int)(Math.Floor(_rpm)), Math.Round(_speed * 10.0), Math.Round(_distance / 100.0), _power, Math.Round(_energy / 1000.0), result, Math.Round(_currentpower), watt);
                    }
                    else if (cmd == "PW")
                    {
                        if (inCM)
                        {
                            // TryParse skips trailing CR and LF, so "PW150\r\n" sets _newPower to
                            // 150; unparsable text leaves it unchanged. Outside CM the value is
                            // ignored, but the status line is still answered.
                            string s = str.Substring(2);
                            int p = 0;
                            if (int.TryParse(s, out p))
                                _newPower = p;

                        }
                        int secs = (int)Math.Round(_timeInSeconds);
                        int m = secs / 60;
                        int lastm = secs - (m * 60);
                        result = m.ToString("D2") + ":" + lastm.ToString("D2");

                        // Reports _newPower rather than the device power, so the answer shows the
                        // request before the worker has written it.
                        result = String.Format("{0}\t{1}\t{2:F0}\t{3:F0}\t{4:D3}\t{5:F0}\t{6}\t{7}\r\n", _pulse, (int)(Math.Floor(_rpm)), Math.Round(_speed * 10.0), Math.Round(_distance / 100.0), _newPower, Math.Round(_energy / 1000.0), result, Math.Round(_currentpower));
                    }
                    else if (cmd == "BR")
                    {
                        // Acknowledged without changing the brake level.
                        result = "ACK\r\n";
                    }
                    else if (cmd3 == "KRE")
                    {
                        string bstr;

                        if (_newButtonStates)
                            bstr = " 1";
                        else
                            bstr = " 0";
                        result = Common.toHex(_buttonStates, false) + bstr + "\r\n";
                        _newButtonStates = false;
                    }
                    else
                    {
                        result = "ERROR\r\n";
                    }
                }
            }
            // A null or empty identity field leaves only the line break, for example "CA" with no
            // model number, and the answer becomes ERROR.
            if (result == "\r\n")
                result = "ERROR\r\n";

            // Logs the command and its answer without the trailing line break; empty answers and
            // KRE polls are not logged.
            if (result.Length > 2 && cmd3 != "KRE")
            {
                DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, str.Replace("\r", "").Replace("\n", "") + " > " + result.Substring(0, result.Length - 2));
            }

            outputQueue.Enqueue(result);
        }

        public string BTDeviceName
        {
            get { return _deviceName; }
        }
        public bool InitDone
        {
            get { return initDone; }
        }
        /// <summary>
        /// Takes effect on energy added from the next worker pass; energy already accumulated is
        /// kept.
        /// </summary>
        public double KJFactor
        {
            get { return _kjFactor; }
            set { _kjFactor = value; }
        }
        public double NormSpeed60RPM
        {
            get { return _normSpeed60RPM; }
            set { _normSpeed60RPM = value; }
        }
        /// <summary>
        /// Tenths of km/h; -1 turns the override off. A new value is sent on the next pass in CM
        /// mode with nonzero cadence.
        /// </summary>
        public int SpeedOverride
        {
            get { return _speedOverride; }
            set { _speedOverride = value; }
        }

        /// <summary>
        /// With true, the worker is stopped before the devices close; with false, only close runs.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool b)
        {
            if (b)
                disposeManaged();
            else
            {
                close();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Null while disconnected; created by the worker's init and cleared by close.
        /// </summary>
        PELLERIX.BLE.BLEHeartRateDevice _hrDevice = null;
        PELLERIX.BLE.BLEKETTLERDevice _kettlerDevice = null;

        /// <summary>
        /// Fixed at construction; the worker matches service paths against its hex form.
        /// </summary>
        long _portAddress;
    }
}
