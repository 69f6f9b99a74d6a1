/*
 * Singleton view model that the views bind to. It holds the wizard state (current view, progress,
 * closability), the Bluetooth scan results, the chosen device and COM port, and the open
 * ZalvevexDevice2. From that device it works out the texts and flags that decide which update path
 * is offered. Those values are computed on each read, so setting Device or DeviceInitDone
 * re-raises change notices for all of them. Commands are lazily built RelayCommands that call the
 * Controller this model owns. A scan flows from scanBluetoothDevices through the async callback
 * into SelectedDevice and then SelectedCOMPort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELLERIX.Common;
using InTheHand.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using PELLERIX.BrilaNo;
using System.IO;
using System.Windows.Resources;
using System.Diagnostics;
using System.Windows.Controls;

namespace PELLERIX.FirmwareUpdate
{
    class DataModel : PropertyNotifyBase
    {
        private int _progress = 0;
        private string _progressStr = "";
        private bool _canClose = true;

        public int Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public string ProgressStr
        {
            get { return _progressStr; }
            set
            {
                _progressStr = value;
                OnPropertyChanged("ProgressStr");
            }
        }


        /// <summary>
        /// The listed properties have no backing fields that could raise their own notices, so this
        /// must be called whenever anything about the device changes.
        /// </summary>
        public void updateDevData()
        {
            OnPropertyChanged("DevID");
            OnPropertyChanged("DevVE");
            OnPropertyChanged("DevCA");
            OnPropertyChanged("DevSN");
            OnPropertyChanged("CanUpdateFirmware");
            OnPropertyChanged("CanUseIntern");
            OnPropertyChanged("NoUpdateNeeded");
            OnPropertyChanged("NoUpdatePossible");
            OnPropertyChanged("DeviceInitDone");
        }
       
        private ZalvevexDevice2 device;
        public ZalvevexDevice2 Device
        {
            get { return device; }
            set
            {
                // The old device is disposed before it is replaced, so assigning null both
                // releases and clears it.
                if (device != null)
                    device.Dispose();
                device = value;
                OnPropertyChanged("Device");
                updateDevData();
            }
        }

        public bool CanUpdateFirmware
        {
            get {
                // False when there is no device. If any device read throws, the catch below also
                // gives false.
                if (device == null)
                    return false;
                try
                {
                    int ver = device.ProtocolVersion;
                    // A null ID becomes empty; the length checks then skip both prefix tests, so
                    // it counts as not intern.
                    string devinfo = device.DeviceID ?? "";
                    bool internFirmware = 
                        (devinfo.Length >=5 && FirmwareUpdateRes.FirmwareUpdateRes.InternFirmwareID.Contains(devinfo.Substring(0, 5))) ||
                        (devinfo.Length >= 4 && FirmwareUpdateRes.FirmwareUpdateRes.InternFirmwareID.Contains(devinfo.Substring(0, 4)));
                    // True for inconsistent firmware, whatever the version. Otherwise the ID must
                    // match a prefix and the version must lie in [0x1118, embedded version). With
                    // an embedded 0x1200, a device at 0x1118 qualifies, while one at 0x1117 or
                    // 0x1200 does not.
                    return
                        device.InconsistentFirmware ||
                        (internFirmware && ver >= 0x1118 && CanUseIntern && ver < FirmwareUpdateRes.FirmwareUpdateRes.InternFirmwareVersion);
                } catch (Exception)
                {
                }
                return false;
            }
        }

        public bool CanUseIntern
        {
            get
            {
                // Checks the version only; unlike CanUpdateFirmware, it ignores the ID and the
                // 0x1118 floor.
                if (device != null)
                {
                    int ver = device.ProtocolVersion;
                    if (ver < FirmwareUpdateRes.FirmwareUpdateRes.InternFirmwareVersion)
                        return true;
                }
                return false;
            }
        }


        public string DevID
        {
            // Shows the localised inconsistency message in place of ELNERIOID when the firmware is
            // inconsistent, and an empty string without a device.
            get { return device != null ? (device.InconsistentFirmware ? getR("ERROR_INCONSISTENCE_FIRMWARE") : device.ELNERIOID) : ""; }
        }

        public string DevVE 
        { 
            get 
            { 
                // Version 0 is shown as empty. Otherwise the low 16 bits are split into high and
                // low bytes, so 0x1118 becomes "17.24".
                if (device != null && device.ProtocolVersion != 0)
                {
                    ushort ver = (ushort)device.ProtocolVersion;
                    byte hi = (byte)(ver >> 8);
                    byte lo = (byte)(ver & 0xff);
                    return hi.ToString() + "." + lo.ToString();
                }
                else
                    return ""; 
            } 
        }

        public string DevCA 
        { 
            get 
            {
                return device != null ? device.CA : "";
            } 
        }

        public string DevSN
        {
            get 
            {
                // A serial number of 0 is shown as empty, like a missing device.
                return device != null && device.SN != 0 ? device.SN.ToString() : "";
            }
        }

        public static string getR(string name)
        {
            // The cast throws if the resource under that key is not a string.
            return (string)Application.Current.Resources[name];
        }

        public bool NoUpdateNeeded
        {
            get
            {
                // Inconsistent firmware is never reported as current, even when its version number
                // reaches the embedded one.
                if (device != null && device.InconsistentFirmware)
                    return false;
                if (device != null)
                {
                    int ver = device.ProtocolVersion;
                    int internVer = FirmwareUpdateRes.FirmwareUpdateRes.InternFirmwareVersion;
                    if (ver >= internVer)
                        return true;
                }
                return false;
            }
        }


        public bool NoUpdatePossible
        {
            get
            {
                // A version of 0 or less counts as unknown, not as too old. A known version below
                // 0x1118 blocks updating, the same floor that CanUpdateFirmware tests.
                if (device != null && device.ProtocolVersion > 0)
                {
                    int ver = device.ProtocolVersion;
                    if (ver < 0x1118)
                        return true;
                }
                return false;
            }
        }


        public byte[] getInternFirmwareUpdate(string id)
        {
            // A null ID, or one starting with a listed 5- or 4-character prefix, gets the embedded
            // image. The image itself depends only on InternFirmwareVersion, not on the ID.
            if (id == null ||
                (id.Length >= 5 && FirmwareUpdateRes.FirmwareUpdateRes.InternFirmwareID.Contains(id.Substring(0, 5))) ||
                (id.Length >= 4 && FirmwareUpdateRes.FirmwareUpdateRes.InternFirmwareID.Contains(id.Substring(0, 4))))
            {
                try
                {
                    byte[] data = null;
                    StreamResourceInfo sri = Application.GetResourceStream(new Uri(FirmwareUpdateRes.FirmwareUpdateRes.GetFirmwareResource(FirmwareUpdateRes.FirmwareUpdateRes.InternFirmwareVersion), UriKind.Relative));
                    System.IO.Stream stream = sri.Stream;
                    // The buffer is sized from the resource stream's Length and filled in one Read
                    // call.
                    data = new byte[stream.Length];
                    stream.Read(data, 0, (int)stream.Length);
                    stream.Close();
                    return data;
                }
                catch (Exception ex)
                {
                    // Any failure to open or read the resource is written to the trace, and the
                    // method then returns null.
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                }
            }
            return null;
        }

        FirmwareUpdateRes.FirmwareVersion _selectedFirmware;
        public FirmwareUpdateRes.FirmwareVersion SelectedFirmware
        {
            get { return _selectedFirmware; }
            set
            {
                _selectedFirmware = value;
                OnPropertyChanged("SelectedFirmware");
                OnPropertyChanged("InternFirmwareVersion");
            }
        }


        public string InternFirmwareVersion
        {
            get 
            {
                // Formatted the same way as DevVE: high byte, dot, low byte.
                ushort ver = (ushort)FirmwareUpdateRes.FirmwareUpdateRes.InternFirmwareVersion;
                byte hi = (byte)(ver >> 8);
                byte lo = (byte)(ver & 0xff);
                return hi.ToString() + "." + lo.ToString();
            }
        }

        public bool DeviceSelectionReady
        {
            // False for a null or empty port name, so a device without any port cannot be used for
            // the next step.
            get { return _selPort != null && _selPort != ""; }
        }

        bool scanningDevices = false;
        public bool ScanningDevices
        {
            get { return scanningDevices; }
            set 
            { 
                scanningDevices = value;
                OnPropertyChanged("ScanningDevices");
            }
        }

        public bool CanClose
        {
            get { return _canClose; }
            set
            {
                _canClose = value;
                OnPropertyChanged("CanClose");
            }
        }

        List<BluetoothDeviceInfo> _blueToothDevices = new List<BluetoothDeviceInfo>();

        void discoverDevicesCallback(IAsyncResult result)
        {
            // The list and the selection are the UI's: the callback's pool thread hands over to it.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(new AsyncCallback(discoverDevicesCallback), result);
                return;
            }
            // scanBluetoothDevices passed the client as the async state; ending the discovery
            // yields the devices found, and the client is then closed.
            BluetoothClient client = result.AsyncState as BluetoothClient;
            _blueToothDevices.AddRange(client.EndDiscoverDevices(result));
            client.Close();
            OnPropertyChanged("BlueToothDevices");
            ScanningDevices = false;
            // Pumps pending window messages so the list-change notice is handled before a
            // selection is made.
            System.Windows.Forms.Application.DoEvents();
            // When nothing was found, the previous selection stays as it was; otherwise the first
            // device is selected, which also fills the COM port list.
            if (_blueToothDevices.Count > 0)
                SelectedDevice = _blueToothDevices[0];
        }

        public void scanBluetoothDevices()
        {
            ScanningDevices = true;
            _blueToothDevices.Clear();
            BluetoothClient client = new BluetoothClient();
            // Returns at once; ScanningDevices stays true until the callback clears it. The list
            // is emptied above, so it shows only this scan's results.
            client.BeginDiscoverDevices(10, true, true, false, false, new AsyncCallback(discoverDevicesCallback), client);
        }

        public List<BluetoothDeviceInfo> BlueToothDevices
        {
            get { return _blueToothDevices; }
        }

        BluetoothDeviceInfo _selDevice;
        public BluetoothDeviceInfo SelectedDevice
        {
            get { return _selDevice; }
            set
            {
                _selDevice = value;
                // The ports mapped to the device's address are used first. With none, or without a
                // device, all Bluetooth serial ports are listed instead. The list is then sorted
                // and its first entry selected; an empty list leaves the old SelectedCOMPort
                // unchanged.
                _comPorts.Clear();
                if (_selDevice != null)
                    _comPorts = GARVATRO.Device.Common.getBlueToothPort(_selDevice.DeviceAddress.ToInt64());
                if (_comPorts.Count == 0)
                    _comPorts = GARVATRO.Device.Common.getBTSerialPorts();
                _comPorts.Sort();
                OnPropertyChanged("SelectedDevice");
                OnPropertyChanged("COMPorts");
                System.Windows.Forms.Application.DoEvents();
                if (_comPorts.Count > 0)
                    SelectedCOMPort = _comPorts[0];
            }
        }

        bool _selDeviceInitDone = false;
        public bool DeviceInitDone
        {
            get { return _selDeviceInitDone; }
            set
            {
                _selDeviceInitDone = value;
                // updateDevData also raises DeviceInitDone, so this flag and every device-derived
                // value refresh together.
                updateDevData();
            }
        }

        List<string> _comPorts = new List<string>();
        public List<string> COMPorts
        {
            get { return _comPorts; }
        }

        string _selPort = "";
        public string SelectedCOMPort
        {
            get { return _selPort; }
            set
            {
                _selPort = value;
                OnPropertyChanged("SelectedCOMPort");
                OnPropertyChanged("DeviceSelectionReady");
            }
        }

        private ICommand _closeCommand;
        public ICommand CloseCommand
        {
            get
            {
                // Built on first read. Its can-execute reads CanClose, which the controller sets
                // to false while an update runs.
                if (_closeCommand == null)
                    _closeCommand = new RelayCommand(
                        param => Controller.Close(),
                        param => this.CanClose
                    );
                return _closeCommand;
            }
        }

        private ICommand _startFirmwareCheckCommand;
        public ICommand StartFirmwareCheckCommand
        {
            get
            {
                if (_startFirmwareCheckCommand == null)
                    _startFirmwareCheckCommand = new RelayCommand(
                        param => Controller.StartFirmwareCheck()
                    );
                return _startFirmwareCheckCommand;
            }
        }

        private ICommand _backFromCheckup;
        public ICommand BackFromCheckUpCommand
        {
            get
            {
                if (_backFromCheckup == null)
                    _backFromCheckup = new RelayCommand(
                        param => Controller.BackFromCheckUp()
                    );
                return _backFromCheckup;
            }
        }

        private ICommand _startUpdateCommand;
        public ICommand StartUpdateCommand
        {
            get
            {
                if (_startUpdateCommand == null)
                    _startUpdateCommand = new RelayCommand(
                        param => Controller.StartFirmwareUpdate()
                    );
                return _startUpdateCommand;
            }
        }

        UserControl _currentView;
        public UserControl CurrentView
        {
            get { return _currentView; }
            set 
            { 
                _currentView = value;
                OnPropertyChanged("CurrentView");
            }
        }

        Welcome _welcomeControl;
        public Welcome WelcomeControl
        {
            get
            {
                // Each view is built on first use and reused afterwards, so it keeps its state
                // when CurrentView switches away and back.
                if (_welcomeControl == null)
                    _welcomeControl = new Welcome();
                return _welcomeControl;
            }
        }

        Checkup _checkupControl;
        public Checkup CheckupControl
        {
            get
            {
                if (_checkupControl == null)
                    _checkupControl = new Checkup();
                return _checkupControl;
            }
        }

        Progress _progressControl;
        public Progress ProgressControl
        {
            get
            {
                if (_progressControl == null)
                    _progressControl = new Progress();
                return _progressControl;
            }
        }

        UpdateDone _updateDoneControl;
        public UpdateDone UpdateDoneControl
        {
            get
            {
                if (_updateDoneControl == null)
                    _updateDoneControl = new UpdateDone();
                return _updateDoneControl;
            }
        }

        MainWindow _mainWindow;
        public MainWindow MainWindow
        {
            get { return _mainWindow; }
            set { _mainWindow = value; }
        }

        private DataModel()
        {
            // _instance is set before the controller and the firmware selection are created, so
            // anything those steps read through Instance gets this object rather than building a
            // second one.
            _instance = this;
            _controller = new Controller();
            SelectedFirmware = FirmwareUpdateRes.FirmwareUpdateRes.GetFirmware(FirmwareUpdateRes.FirmwareUpdateRes.InternFirmwareVersion);
        }

        static DataModel _instance = null;

        public static DataModel Instance
        {
            get
            {
                // Created on the first read of Instance.
                if (_instance == null)
                    _instance = new DataModel();
                return _instance;
            }
        }

        Controller _controller;

        public Controller Controller
        {
            get { return _controller; }
        }


        public string Title
        {
            get { return getR("APP_TITLE"); }
        }

        public string AppVersion
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The running assembly's version, as major.minor.build.revision.
                return assembly.GetName().Version.ToString();
            }
        }
    }
}
