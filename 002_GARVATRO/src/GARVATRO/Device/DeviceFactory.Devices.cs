/*
 * Owns the process-wide device factory. The constructor brings up a native ergo driver interface,
 * a demo interface and a ghost interface on one shared TriggerThread and loads the device
 * catalogue; killInstance tears the factory down again. Devices added through the demo or ghost
 * interface are kept as FactoryInternDevice records, in insertion order, keyed by the native
 * handle those interfaces return. Most per-device methods take that handle, scan the records in
 * order and read or write the first match. When no record has the handle they return 0, 0d or
 * false, or do nothing. Notifications reach subscribers through three multicast events and four
 * settable delegate properties, raised by the emit methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELLERIX.Common;
using GARVATRO.DeviceList;

namespace GARVATRO.Device
{
    public partial class DeviceFactory : IDisposable
    {
        /// <summary>
        /// Creates the single factory lazily on first use. The constructor throws while
        /// Common.Initialized is false, so calling this too early propagates that exception instead
        /// of returning null.
        /// </summary>
        public static Device.DeviceFactory Instance
        {
            get
            {
                // The new object is not assigned here: the constructor stores itself in the static
                // instance field, which is what the return below reads.
                if (DeviceFactory.instance == null)
                    new Device.DeviceFactory();

                return DeviceFactory.instance;
            }
        }

        /// <summary>
        /// Unlike Instance, this never creates a factory, so before the first Instance call or
        /// after killInstance it returns null.
        /// </summary>
        public static GARVATRO.DeviceList.DeviceList DeviceList
        {
            get
            {
                if (DeviceFactory.instance != null)
                    return DeviceFactory.instance.deviceList;
                return null;
            }
        }

        /// <summary>
        /// Each step checks instance, so a repeated call, or a call with no factory, finds null and
        /// only assigns null again.
        /// </summary>
        public static void killInstance()
        {
            // With no factory ever created this does nothing.
            if (DeviceFactory.instance != null && DeviceFactory.instance.traceCommunication)
            {
                Module1.stopTrace();
            }

            // Dispose releases the trigger thread and native interface; the static instance is
            // cleared, so the next Instance starts a new factory.
            if (DeviceFactory.instance != null)
                DeviceFactory.instance.Dispose();
            DeviceFactory.instance = null;
        }

        /// <summary>
        /// Static, so the setting outlives killInstance and stays in place for whatever factory is
        /// created next.
        /// </summary>
        public static bool ActivateBTSmartDevices
        {
            get
            {
                return DeviceFactory._activateBTSmartDevices;
            }
            set
            {
                DeviceFactory._activateBTSmartDevices = value;
            }
        }

        /// <summary>
        /// Exposes the thread shared by all three native interfaces; it also drives the ghost tick
        /// set up in the constructor.
        /// </summary>
        internal TriggerThread getTriggerThread()
        {
            return this.triggerThread;
        }

        /// <summary>
        /// Builds a fresh list on every read, with one new DeviceBase per record in insertion order
        /// via getDevice, so adding to or removing from the returned list does not change the
        /// factory's records.
        /// </summary>
        public List<DeviceBase> Devices
        {
            get
            {
                List<DeviceBase> devices = new List<DeviceBase>();

                for (int i = 0; i < this.devices.Count; i++)
                {
                    devices.Add(this.getDevice(i));
                }
                return devices;
            }
        }

        public bool isDLLLoaded()
        {
            return this.fdllLoaded;
        }

        /// <summary>
        /// Registers a device with the native demo interface and records the handle it returns
        /// together with deviceID. The returned wrapper is for the record just appended, at index
        /// Count - 1. If the native side hands out a handle already in the list, handle-based
        /// lookups keep answering from the older record, because they stop at the first match.
        /// </summary>
        public unsafe DeviceBase AddDemoDevice(int deviceID)
        {
            DeviceFactory.FactoryInternDevice factoryInternDevice = new DeviceFactory.FactoryInternDevice(Module1.demo_addDevice(this.demoInt, deviceID), deviceID, DeviceFactory.FactoryInternDevice.SourceType.stDemo);
            this.devices.Add(factoryInternDevice);

            return this.getDevice(this.devices.Count - 1);
        }


        /// <summary>
        /// Same flow as AddDemoDevice, but the native ghost interface creates the device from the
        /// given training. The record is marked stGhost, so the gear, auto-power and training-start
        /// methods route to the ghost interface for it.
        /// </summary>
        public unsafe DeviceBase AddGhostDevice(int deviceID, GARVATRO.Database.Training training)
        {
            DeviceFactory.FactoryInternDevice factoryInternDevice = new DeviceFactory.FactoryInternDevice(Module1.ghost_addDevice(this.ghostInt, deviceID, training), deviceID, DeviceFactory.FactoryInternDevice.SourceType.stGhost);
            this.devices.Add(factoryInternDevice);

            return this.getDevice(this.devices.Count - 1);
        }

        public int getDeviceCount()
        {
            return this.devices.Count;
        }

        /// <summary>
        /// Shorthand for panelPorts(0), which is every serial port number Common reports.
        /// </summary>
        public int[] panelPorts()
        {
            return this.panelPorts(0);
        }

        /// <summary>
        /// The serial port numbers a key panel can be searched on: port 0 stands for every serial
        /// port, any other number for that port if it exists.
        /// </summary>
        public int[] panelPorts(int port)
        {
            // For example, with serial ports 1, 3 and 4, port 0 gives [1, 3, 4], port 3 gives [3]
            // and port 5 gives an empty array; order follows Common.getSerialPortNumbers.
            return Common.getSerialPortNumbers().Where(p => port == 0 || p == port).ToArray();
        }

        /// <summary>
        /// The device at index (0 to Count - 1), or null outside that range.
        /// </summary>
        public DeviceBase getDevice(int index)
        {
            // Each call wraps the record's handle and device ID in a new DeviceBase, so two calls
            // for the same index return distinct objects describing the same device.
            if (index >= 0 && index < this.devices.Count)
            {
                return new DeviceBase(this.devices[index].getHandle(), this.devices[index].getDeviceID());
            }
            return null;
        }

        /// <summary>
        /// Asks the native ergo driver to check the Bluetooth device at btAddr; when the driver did
        /// not load, it returns -1 without touching native code.
        /// </summary>
        public unsafe int checkBTBluetoothDevice(long btAddr, bool isSmart)
        {
            if (this.fdllLoaded)
            {
                return Module1.ergo_checkBTDevice(this.dllInt, btAddr, isSmart);
            }
            return -1;
        }

        /// <summary>
        /// Does nothing when the driver did not load, which matches checkBTBluetoothDevice: in that
        /// case it never starts a check.
        /// </summary>
        public unsafe void abortCheckBTDevice()
        {
            if (this.fdllLoaded)
            {
                Module1.ergo_abortCheckBTDevice(this.dllInt);
            }
        }

        public void outputDevices()
        {
        }

        /// <summary>
        /// Instance counterpart of the static DeviceList property; it returns the catalogue built
        /// from DeviceList.ZIP in the constructor.
        /// </summary>
        public GARVATRO.DeviceList.DeviceList getDeviceList()
        {
            return this.deviceList;
        }

        /// <summary>
        /// Only a ghost record is asked natively. A record of any other type and a handle with no
        /// record both give 0, so the value alone does not tell those cases apart.
        /// </summary>
        public unsafe int getGhostAutoPower(int handle)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    if (factoryInternDevice.getType() == DeviceFactory.FactoryInternDevice.SourceType.stGhost)
                    {
                        return Module1.ghost_getAutoPower(this.ghostInt, handle);
                    }
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Delegate.Combine appends a handler and Delegate.Remove takes out its last occurrence.
        /// Once the last handler is gone the field is null, which is what emitKeyPanelEvent tests
        /// for. Removing a handler that was never added leaves the list unchanged.
        /// </summary>
        public event KeyPanelEvent OnKeyPanel
        {
            add
            {
                this.onKeyPanel = (KeyPanelEvent)Delegate.Combine(this.onKeyPanel, value);
            }
            remove
            {
                this.onKeyPanel = (KeyPanelEvent)Delegate.Remove(this.onKeyPanel, value);
            }
        }

        /// <summary>
        /// Same add and remove scheme as OnKeyPanel; emitControllerEvent raises it.
        /// </summary>
        public event ControllerEvent OnController
        {
            add
            {
                this.onController = (ControllerEvent)Delegate.Combine(this.onController, value);
            }
            remove
            {
                this.onController = (ControllerEvent)Delegate.Remove(this.onController, value);
            }
        }

        /// <summary>
        /// Same add and remove scheme as OnKeyPanel; emitCommunicationLog raises it.
        /// </summary>
        public event CommunicationLogEvent OnCommunicationLog
        {
            add
            {
                this.onCommunicationLog = (CommunicationLogEvent)Delegate.Combine(this.onCommunicationLog, value);
            }
            remove
            {
                this.onCommunicationLog = (CommunicationLogEvent)Delegate.Remove(this.onCommunicationLog, value);
            }
        }

        /// <summary>
        /// A plain delegate property rather than an event, so assigning replaces every handler set
        /// before. Assigning null turns progress reporting off, because emitProgress skips a null
        /// delegate.
        /// </summary>
        public ProgressEvent OnProgress
        {
            get
            {
                return this.onProgress;
            }
            set
            {
                this.onProgress = value;
            }
        }

        /// <summary>
        /// Replaced as a whole on assignment, like OnProgress; emitSearchDeviceEnd raises it with
        /// the result and port.
        /// </summary>
        public SearchDeviceEndEvent OnSearchDeviceEnd
        {
            get
            {
                return this.onSearchDeviceEnd;
            }
            set
            {
                this.onSearchDeviceEnd = value;
            }
        }

        /// <summary>
        /// Replaced as a whole on assignment; emitSearchBTDeviceEnd raises it with the result,
        /// address and smart flag.
        /// </summary>
        public SearchBTDeviceEndEvent OnSearchBTDeviceEnd
        {
            get
            {
                return this.onSearchBTDeviceEnd;
            }
            set
            {
                this.onSearchBTDeviceEnd = value;
            }
        }

        /// <summary>
        /// Replaced as a whole on assignment; emitDeviceOnlineStatus raises it.
        /// </summary>
        public DeviceOnlineStatusEvent OnDeviceOnlineStatus
        {
            get
            {
                return this.onDeviceOnlineStatus;
            }
            set
            {
                this.onDeviceOnlineStatus = value;
            }
        }

        /// <summary>
        /// Reports the protected isDemoVersion field. The constructor here does not assign it, so
        /// it stays false unless other code sets it.
        /// </summary>
        public bool DemoVersion
        {
            get
            {
                return this.isDemoVersion;
            }
        }

        public bool EventVersion
        {
            get
            {
                return this.isEventVersion;
            }
        }

        /// <summary>
        /// Calls the handlers directly on the caller's thread, unlike the emit methods below that
        /// go through Helper.callDelegate. A handler that throws stops the handlers after it in the
        /// invocation list.
        /// </summary>
        public void emitKeyPanelEvent(KeyPanelEventArgs args)
        {
            if (this.onKeyPanel != null)
            {
                (this.onKeyPanel)(args);
            }
        }

        /// <summary>
        /// Same direct invocation as emitKeyPanelEvent, for the OnController handlers.
        /// </summary>
        public void emitControllerEvent(ControllerEventArgs args)
        {
            if (this.onController != null)
            {
                (this.onController)(args);
            }
        }

        public void emitProgress(int progress)
        {
            // Copying the field to a local first means the null check and the call see the same
            // delegate, even if OnProgress is set to null in between.
            ProgressEvent progressEvent = this.onProgress;
            if (progressEvent != null)
            {
                // The progress value is boxed into a one-element object array, and
                // Helper.callDelegate makes the actual call.
                Helper.callDelegate(progressEvent, new object[]
                {
                    progress
                });
            }
        }

        /// <summary>
        /// Passes a line of a device's communication (port name or Bluetooth address, direction,
        /// text) to the OnCommunicationLog handlers.
        /// </summary>
        public void emitCommunicationLog(string port, long btAddr, bool inOut, string msg)
        {
            // Local copy for the same reason as in emitProgress.
            CommunicationLogEvent communicationLogEvent = this.onCommunicationLog;
            if (communicationLogEvent != null)
            {
                // The four arguments are boxed into the array in the same order as this method's
                // parameters: port, btAddr, inOut, msg.
                Helper.callDelegate(communicationLogEvent, new object[]
                {
                    port,
                    btAddr,
                    inOut,
                    msg
                });
            }
        }

        public void emitDeviceOnlineStatus(DeviceOnlineStatusEventArgs args)
        {
            // Same copy-then-check path as emitProgress, with the event args as the single array
            // element.
            DeviceOnlineStatusEvent deviceOnlineStatusEvent = this.onDeviceOnlineStatus;
            if (deviceOnlineStatusEvent != null)
            {
                Helper.callDelegate(deviceOnlineStatusEvent, new object[]
                {
                    args
                });
            }
        }

        /// <summary>
        /// Same copy-then-check path as emitProgress, passing res and port in that order.
        /// </summary>
        public void emitSearchDeviceEnd(int res, int port)
        {
            SearchDeviceEndEvent searchDeviceEndEvent = this.onSearchDeviceEnd;
            if (searchDeviceEndEvent != null)
            {
                Helper.callDelegate(searchDeviceEndEvent, new object[]
                {
                    res,
                    port
                });
            }
        }

        /// <summary>
        /// Same path again, with res, addr and isSmart in that order.
        /// </summary>
        public void emitSearchBTDeviceEnd(int res, long addr, bool isSmart)
        {
            SearchBTDeviceEndEvent searchBTDeviceEndEvent = this.onSearchBTDeviceEnd;
            if (searchBTDeviceEndEvent != null)
            {
                Helper.callDelegate(searchBTDeviceEndEvent, new object[]
                {
                    res,
                    addr,
                    isSmart
                });
            }
        }

        /// <summary>
        /// Protected, so outside code gets the factory through Instance. It refuses to run before
        /// Common is initialized, then registers itself as the static instance before building
        /// anything else.
        /// </summary>
        protected unsafe DeviceFactory()
        {
            if (!Common.Initialized)
            {
                throw new Exception("NOT INITIALIZED!");
            }
            DeviceFactory.instance = this;
            // The interfaces share one trigger thread; the driver is loaded when its interface
            // comes up, and the device catalogue is DeviceList.ZIP beside the program.
            this.triggerThread = new TriggerThread(10);
            this.dllInt = Module1.initErgoInterface(this.triggerThread);
            // fdllLoaded comes from the pointer alone. A null interface means the driver is
            // treated as absent, and then checkBTBluetoothDevice and abortCheckBTDevice skip their
            // native calls.
            this.fdllLoaded = this.dllInt != null;
            this.demoInt = Module1.initDemoInterface(this.triggerThread);
            this.ghostInt = Module1.initGhostInterface(this.triggerThread);
            // The tick callback captures this and reads ghostInt each time it runs, so every tick
            // of the thread advances this factory's ghost interface.
            this.triggerThread.tick = () => Module1.ghost_tick(this.ghostInt);
            this.deviceList = new GARVATRO.DeviceList.DeviceList(System.IO.Path.Combine(AppContext.BaseDirectory, "DeviceList.ZIP"));
            // Starts empty; AddDemoDevice and AddGhostDevice append records to it.
            this.devices = new List<FactoryInternDevice>();
        }

        /// <summary>
        /// Order matters: the trigger thread is disposed before the native ergo interface is
        /// released, so the thread no longer runs against an interface that has been handed back
        /// through Module1.ergo_exit.
        /// </summary>
        private unsafe void releaseResources()
        {
            // Taken through IDisposable and null-checked, so a null thread field is skipped rather
            // than dereferenced.
            IDisposable disposableThread = this.triggerThread;
            if (disposableThread != null)
            {
                disposableThread.Dispose();
            }
            // dllInt is null when the driver did not load or was released already, so such a
            // factory releases nothing natively.
            if (this.dllInt != null)
            {
                Module1.ergo_exit(this.dllInt);
                // Nulling the pointer makes a second release skip ergo_exit, and getInterfaceErgo
                // returns null from then on.
                this.dllInt = null;
            }
        }

        /// <summary>
        /// Hands out the raw driver interface pointer, which is null when the driver did not load
        /// and after the factory has been disposed.
        /// </summary>
        public unsafe InterfaceErgo* getInterfaceErgo()
        {
            return this.dllInt;
        }

        /// <summary>
        /// For a ghost record the gear comes from the native ghost interface. For any other record
        /// it is the stored value, which starts at 1. An unknown handle gives 0, a value a new
        /// non-ghost record does not start with.
        /// </summary>
        public unsafe int getGear(int handle)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    if (factoryInternDevice.getType() == DeviceFactory.FactoryInternDevice.SourceType.stGhost)
                    {
                        return Module1.ghost_getGear(this.ghostInt, handle);
                    }
                    return factoryInternDevice.gear();
                }
            }
            return 0;
        }

        /// <summary>
        /// Stores the value on a record of any type. For a ghost record, getGear reads the native
        /// interface instead, so a value set here is not what getGear returns for that record.
        /// </summary>
        public void setGear(int handle, int gear)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setGear(gear);
                    return;
                }
            }
        }

        /// <summary>
        /// Replay devices report the same native value for used gear as for gear, because both go
        /// through Module1.ghost_getGear.
        /// </summary>
        public unsafe int getUsedGear(int handle)
        {
            // Non-ghost records return the stored used gear, which starts at 1 like gear; an
            // unknown handle gives 0.
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    if (factoryInternDevice.getType() == DeviceFactory.FactoryInternDevice.SourceType.stGhost)
                    {
                        return Module1.ghost_getGear(this.ghostInt, handle);
                    }
                    return factoryInternDevice.usedGear();
                }
            }
            return 0;
        }

        /// <summary>
        /// Stored on the record only; for ghost records getUsedGear reads the native gear instead.
        /// </summary>
        public void setUsedGear(int handle, int gear)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setUsedGear(gear);
                    return;
                }
            }
        }

        /// <summary>
        /// False both for a record not yet started and for an unknown handle.
        /// </summary>
        public bool trainingStarted(int handle)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    return factoryInternDevice.trainingStarted();
                }
            }
            return false;
        }

        /// <summary>
        /// Starting or stopping a replay device also runs or stops its replay.
        /// </summary>
        public unsafe void setTrainingStarted(int handle, bool started)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setTrainingStarted(started);
                    // The stored flag is updated before the native call. ghost_stopTest receives
                    // the inverse: starting passes false, and stopping passes true.
                    if (factoryInternDevice.getType() == DeviceFactory.FactoryInternDevice.SourceType.stGhost)
                    {
                        Module1.ghost_stopTest(this.ghostInt, handle, !started);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Plain stored value, 0d for a new record and for an unknown handle; nothing here computes
        /// it.
        /// </summary>
        public double getHeightDistance(int handle)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    return factoryInternDevice.heightDistance();
                }
            }
            return 0d;
        }

        /// <summary>
        /// Updates only the first record with this handle; an unknown handle is ignored without
        /// error, like in the other setters below.
        /// </summary>
        public void setHeightDistance(int handle, double hdist)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setHeightDistance(hdist);
                    return;
                }
            }
        }

        /// <summary>
        /// Stored value written by setLastSpeed; it is 0d until then and for an unknown handle.
        /// </summary>
        public double getLastSpeed(int handle)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    return factoryInternDevice.lastSpeed();
                }
            }
            return 0d;
        }

        public void setLastSpeed(int handle, double speed)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setLastSpeed(speed);
                    return;
                }
            }
        }

        /// <summary>
        /// Stored value written by setLastDistance; it is 0d until then and for an unknown handle.
        /// </summary>
        public double getLastDistance(int handle)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    return factoryInternDevice.lastDistance();
                }
            }
            return 0d;
        }

        public void setLastDistance(int handle, double dist)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setLastDistance(dist);
                    return;
                }
            }
        }

        /// <summary>
        /// False for a new record and for an unknown handle.
        /// </summary>
        public bool getAtEnd(int handle)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    return factoryInternDevice.atEnd();
                }
            }
            return false;
        }

        public void setAtEnd(int handle, bool atEnd)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setAtEnd(atEnd);
                    return;
                }
            }
        }

        /// <summary>
        /// Starts at 0 for a new record, and an unknown handle also gives 0.
        /// </summary>
        public int getLastOnlineStatus(int handle)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    return factoryInternDevice.getLastOnlineStatus();
                }
            }
            return 0;
        }

        public void setLastOnlineStatus(int handle, int os)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setLastOnlineStatus(os);
                    return;
                }
            }
        }

        /// <summary>
        /// Stores the target speed; until the first call, the record reports -1.0 from
        /// lastTargetSpeed.
        /// </summary>
        public void setLastTargetSpeed(int handle, double speed)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setLastTargetSpeed(speed);
                    return;
                }
            }
        }

        /// <summary>
        /// A known record that never had a target set returns -1.0, while an unknown handle returns
        /// 0d, so here the two cases give different values, unlike in most getters.
        /// </summary>
        public double lastTargetSpeed(int handle)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    return factoryInternDevice.lastTargetSpeed();
                }
            }
            return 0d;
        }

        public void setLastTargetPitch(int handle, double pitch)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setLastTargetPitch(pitch);
                    return;
                }
            }
        }

        /// <summary>
        /// Same as lastTargetSpeed: -1.0 for a record never given a pitch and 0d for an unknown
        /// handle.
        /// </summary>
        public double lastTargetPitch(int handle)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    return factoryInternDevice.lastTargetPitch();
                }
            }
            return 0d;
        }

        /// <summary>
        /// Writes the six current button flags and their source through the caller's pointers,
        /// which must all be valid. For an unknown handle nothing is written, so the pointed-to
        /// values keep whatever they held before.
        /// </summary>
        public unsafe void getButtonState(int handle, bool* button1, bool* button2, bool* button3, bool* button4, bool* button5, bool* button6, int* source)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    // Passing each dereferenced pointer as an out argument lets the record write
                    // straight into the caller's memory.
                    factoryInternDevice.getButtonState(out *button1, out *button2, out *button3, out *button4, out *button5, out *button6, out *source);
                    return;
                }
            }
        }

        /// <summary>
        /// Replaces all six flags and the source together; there is no update for a single button.
        /// </summary>
        public void setButtonState(int handle, bool button1, bool button2, bool button3, bool button4, bool button5, bool button6, int source)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setButtonState(button1, button2, button3, button4, button5, button6, source);
                    return;
                }
            }
        }

        /// <summary>
        /// Same pointer contract as getButtonState, but for the old snapshot, which changes only
        /// when setOldButtonState is called.
        /// </summary>
        public unsafe void getOldButtonState(int handle, bool* button1, bool* button2, bool* button3, bool* button4, bool* button5, bool* button6, int* source)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.getOldButtonState(out *button1, out *button2, out *button3, out *button4, out *button5, out *button6, out *source);
                    return;
                }
            }
        }

        public void setOldButtonState(int handle, bool button1, bool button2, bool button3, bool button4, bool button5, bool button6, int source)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setOldButtonState(button1, button2, button3, button4, button5, button6, source);
                    return;
                }
            }
        }

        /// <summary>
        /// Stores the start value for one of the six panel keys. A key other than pkLeft, pkRight,
        /// pkUp, pkDown, pkMinus or pkPlus is accepted but stored nowhere.
        /// </summary>
        public void setButtonPressStarts(int handle, Common.PanelKey key, long start)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setButtonPressStart(key, start);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns 0 for an unknown handle, for a key that was never set and for a key outside the
        /// six handled ones.
        /// </summary>
        public long getButtonPressStarts(int handle, Common.PanelKey key)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    return factoryInternDevice.getButtonPressStart(key);
                }
            }
            return 0;
        }

        /// <summary>
        /// Same pointer contract as getButtonState: an unknown handle leaves the six targets
        /// unwritten.
        /// </summary>
        public unsafe void getButtonCounters(int handle, int* button1, int* button2, int* button3, int* button4, int* button5, int* button6)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.getButtonCounter(out *button1, out *button2, out *button3, out *button4, out *button5, out *button6);
                    return;
                }
            }
        }

        /// <summary>
        /// Overwrites all six counters at once; nothing here increments them.
        /// </summary>
        public void setButtonCounters(int handle, int button1, int button2, int button3, int button4, int button5, int button6)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.setButtonCounter(button1, button2, button3, button4, button5, button6);
                    return;
                }
            }
        }

        /// <summary>
        /// Unlike the button getters, this zeroes all three outputs first, so an unknown handle
        /// yields 0, 0, 0 rather than leaving the old values in place.
        /// </summary>
        public unsafe void getKREStates(int handle, int* wheel, int* keys, int* panels)
        {
            *wheel = 0;
            *keys = 0;
            *panels = 0;
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    *wheel = factoryInternDevice.KREWheel;
                    *keys = factoryInternDevice.KREKeys;
                    *panels = factoryInternDevice.KREPanels;
                    return;
                }
            }
        }

        /// <summary>
        /// Sets all three values together on the first matching record.
        /// </summary>
        public void setKREStates(int handle, int wheel, int keys, int panels)
        {
            foreach (FactoryInternDevice factoryInternDevice in this.devices)
            {
                if (factoryInternDevice.getHandle() == handle)
                {
                    factoryInternDevice.KREWheel = wheel;
                    factoryInternDevice.KREKeys = keys;
                    factoryInternDevice.KREPanels = panels;
                    return;
                }
            }
        }

        /// <summary>
        /// Maps a list position to its native handle, or -1 outside 0 to Count - 1. For example,
        /// with two records, index 1 gives the second record's handle and index 2 gives -1.
        /// </summary>
        public int getHandleByIndex(int index)
        {
            if (index >= 0 && index < this.devices.Count)
            {
                return this.devices[index].getHandle();
            }
            return -1;
        }

        /// <summary>
        /// False both out of range and for a record of another type.
        /// </summary>
        public bool getIsDemoByIndex(int index)
        {
            if (index >= 0 && index < this.devices.Count)
            {
                return this.devices[index].getType() == DeviceFactory.FactoryInternDevice.SourceType.stDemo;
            }
            return false;
        }

        public bool getIsGhostByIndex(int index)
        {
            if (index >= 0 && index < this.devices.Count)
            {
                return this.devices[index].getType() == DeviceFactory.FactoryInternDevice.SourceType.stGhost;
            }
            return false;
        }

        /// <summary>
        /// Only the disposing path releases anything; called with false, it does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.releaseResources();
            }
        }

        /// <summary>
        /// Releases the trigger thread and driver interface, then tells the garbage collector that
        /// no finalization is needed for this object; killInstance reaches the factory's resources
        /// through this method.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Backing fields for the three multicast events above.
        /// </summary>
        private KeyPanelEvent onKeyPanel;
        private ControllerEvent onController;
        /// <summary>
        /// Backing fields for the four replaceable delegate properties.
        /// </summary>
        private ProgressEvent onProgress;
        private SearchDeviceEndEvent onSearchDeviceEnd;
        private SearchBTDeviceEndEvent onSearchBTDeviceEnd;
        private DeviceOnlineStatusEvent onDeviceOnlineStatus;
        private CommunicationLogEvent onCommunicationLog;
        /// <summary>
        /// Records in the order they were added; index-based methods use this order, and
        /// handle-based methods return the first match in it.
        /// </summary>
        private List<FactoryInternDevice> devices;
        private TriggerThread triggerThread;
        protected bool isDemoVersion;
        protected bool isEventVersion;
        /// <summary>
        /// Null when the driver did not load or after releaseResources; the constructor sets
        /// fdllLoaded from it once.
        /// </summary>
        protected unsafe InterfaceErgo* dllInt;
        protected unsafe global::InterfaceDemo* demoInt;
        protected unsafe InterfaceGhost* ghostInt;
        protected GARVATRO.DeviceList.DeviceList deviceList;
        protected bool fdllLoaded;
        protected bool traceCommunication;
        /// <summary>
        /// Set by the constructor and cleared by killInstance; Instance and the static DeviceList
        /// read it.
        /// </summary>
        protected static DeviceFactory instance;
        protected static bool _activateBTSmartDevices;

        /// <summary>
        /// Per-device record holding the native handle, device ID and source type fixed at
        /// construction, plus mutable state that the factory's handle-based methods read and write.
        /// It makes no native calls itself.
        /// </summary>
        class FactoryInternDevice
        {
            /// <summary>
            /// Each member has an explicit value, so reordering the members does not change their
            /// numbers.
            /// </summary>
            public enum SourceType
            {
                stGhost = 2,
                stDemo = 1,
                stDLL = 0
            }

            /// <summary>
            /// KREWheel, KREKeys and KREPanels are plain stored integers that setKREStates and
            /// getKREStates set and read together.
            /// </summary>
            public int KREWheel
            {
                get
                {
                    return this.fkreWheel;
                }
                set
                {
                    this.fkreWheel = value;
                }
            }

            public int KREKeys
            {
                get
                {
                    return this.fkreKeys;
                }
                set
                {
                    this.fkreKeys = value;
                }
            }

            public int KREPanels
            {
                get
                {
                    return this.fkrePanels;
                }
                set
                {
                    this.fkrePanels = value;
                }
            }


            /// <summary>
            /// Gear and used gear start at 1, and target speed and pitch start at -1.0; every other
            /// field assigned here starts at zero or false. The press-start fields are not set here
            /// and keep the language default of 0.
            /// </summary>
            public FactoryInternDevice(int handle, int deviceID, DeviceFactory.FactoryInternDevice.SourceType type)
            {
                this.fhandle = handle;
                this.fdeviceID = deviceID;
                this.ftype = type;
                this.fgear = 1;
                this.fusedGear = 1;
                this.ftrainingStarted = false;
                this.fHeightDistance = 0d;
                this.flastSpeed = 0d;
                this.flastDistance = 0d;
                this.fbutton1 = false;
                this.fbutton2 = false;
                this.fbutton3 = false;
                this.fbutton4 = false;
                this.fbutton5 = false;
                this.fbutton6 = false;
                this.fbutton1old = false;
                this.fbutton2old = false;
                this.fbutton3old = false;
                this.fbutton4old = false;
                this.fbutton5old = false;
                this.fbutton6old = false;
                this.fatEnd = false;
                this.lastOnlineStatus = 0;
                this.flastTargetPitch = -1.0;
                this.flastTargetSpeed = -1.0;
                this.fbutton1Counter = 0;
                this.fbutton2Counter = 0;
                this.fbutton3Counter = 0;
                this.fbutton4Counter = 0;
                this.fbutton5Counter = 0;
                this.fbutton6Counter = 0;
                this.fbuttonSource = 0;
                this.fbuttonSourceOld = 0;
                fkreWheel = 0;
                fkreKeys = 0;
                fkrePanels = 0;

            }

            public int getHandle()
            {
                return this.fhandle;
            }

            public DeviceFactory.FactoryInternDevice.SourceType getType()
            {
                return this.ftype;
            }

            public int getDeviceID()
            {
                return this.fdeviceID;
            }

            public void setGear(int gear)
            {
                this.fgear = gear;
            }

            public int gear()
            {
                return this.fgear;
            }

            public void setUsedGear(int gear)
            {
                this.fusedGear = gear;
            }

            public int usedGear()
            {
                return this.fusedGear;
            }

            public void setTrainingStarted(bool b)
            {
                this.ftrainingStarted = b;
            }

            public bool trainingStarted()
            {
                return this.ftrainingStarted;
            }

            public void setHeightDistance(double dist)
            {
                this.fHeightDistance = dist;
            }

            public double heightDistance()
            {
                return this.fHeightDistance;
            }

            public void setLastSpeed(double speed)
            {
                this.flastSpeed = speed;
            }

            public double lastSpeed()
            {
                return this.flastSpeed;
            }

            public void setLastDistance(double dist)
            {
                this.flastDistance = dist;
            }

            public double lastDistance()
            {
                return this.flastDistance;
            }

            public void setLastTargetSpeed(double speed)
            {
                this.flastTargetSpeed = speed;
            }

            public double lastTargetSpeed()
            {
                return this.flastTargetSpeed;
            }

            public void setLastTargetPitch(double pitch)
            {
                this.flastTargetPitch = pitch;
            }

            public double lastTargetPitch()
            {
                return this.flastTargetPitch;
            }

            public void setAtEnd(bool atEnd)
            {
                this.fatEnd = atEnd;
            }

            public bool atEnd()
            {
                return this.fatEnd;
            }

            public int getLastOnlineStatus()
            {
                return this.lastOnlineStatus;
            }

            public void setLastOnlineStatus(int os)
            {
                this.lastOnlineStatus = os;
            }

            /// <summary>
            /// source is stored with the flags, so getButtonState returns it alongside them.
            /// </summary>
            public void setButtonState(bool button1, bool button2, bool button3, bool button4, bool button5, bool button6, int source)
            {
                this.fbutton1 = button1;
                this.fbutton2 = button2;
                this.fbutton3 = button3;
                this.fbutton4 = button4;
                this.fbutton5 = button5;
                this.fbutton6 = button6;
                this.fbuttonSource = source;
            }

            public void getButtonState(out bool button1, out bool button2, out bool button3, out bool button4, out bool button5, out bool button6, out int source)
            {
                button1 = this.fbutton1;
                button2 = this.fbutton2;
                button3 = this.fbutton3;
                button4 = this.fbutton4;
                button5 = this.fbutton5;
                button6 = this.fbutton6;
                source = this.fbuttonSource;
            }

            public void setOldButtonState(bool button1, bool button2, bool button3, bool button4, bool button5, bool button6, int source)
            {
                this.fbutton1old = button1;
                this.fbutton2old = button2;
                this.fbutton3old = button3;
                this.fbutton4old = button4;
                this.fbutton5old = button5;
                this.fbutton6old = button6;
                this.fbuttonSourceOld = source;
            }

            public void getOldButtonState(out bool button1, out bool button2, out bool button3, out bool button4, out bool button5, out bool button6, out int source)
            {
                button1 = this.fbutton1old;
                button2 = this.fbutton2old;
                button3 = this.fbutton3old;
                button4 = this.fbutton4old;
                button5 = this.fbutton5old;
                button6 = this.fbutton6old;
                source = this.fbuttonSourceOld;
            }

            public void getButtonCounter(out int button1, out int button2, out int button3, out int button4, out int button5, out int button6)
            {
                button1 = this.fbutton1Counter;
                button2 = this.fbutton2Counter;
                button3 = this.fbutton3Counter;
                button4 = this.fbutton4Counter;
                button5 = this.fbutton5Counter;
                button6 = this.fbutton6Counter;
            }

            public void setButtonCounter(int button1, int button2, int button3, int button4, int button5, int button6)
            {
                this.fbutton1Counter = button1;
                this.fbutton2Counter = button2;
                this.fbutton3Counter = button3;
                this.fbutton4Counter = button4;
                this.fbutton5Counter = button5;
                this.fbutton6Counter = button6;
            }

            /// <summary>
            /// Each key is compared against all six cases; a key that matches none leaves every
            /// field unchanged.
            /// </summary>
            public void setButtonPressStart(Common.PanelKey key, long start)
            {
                if (key == Common.PanelKey.pkLeft)
                    pressStartLeft = start;
                if (key == Common.PanelKey.pkRight)
                    pressStartRight = start;
                if (key == Common.PanelKey.pkUp)
                    pressStartUp = start;
                if (key == Common.PanelKey.pkDown)
                    pressStartDown = start;
                if (key == Common.PanelKey.pkMinus)
                    pressStartMinus = start;
                if (key == Common.PanelKey.pkPlus)
                    pressStartPlus = start;
            }

            /// <summary>
            /// Returns at the first matching key, or 0 when none matches.
            /// </summary>
            public long getButtonPressStart(Common.PanelKey key)
            {
                if (key == Common.PanelKey.pkLeft)
                    return pressStartLeft;
                if (key == Common.PanelKey.pkRight)
                    return pressStartRight;
                if (key == Common.PanelKey.pkUp)
                    return pressStartUp;
                if (key == Common.PanelKey.pkDown)
                    return pressStartDown;
                if (key == Common.PanelKey.pkMinus)
                    return pressStartMinus;
                if (key == Common.PanelKey.pkPlus)
                    return pressStartPlus;
                return 0;
            }

            /// <summary>
            /// Handle, device ID and type are assigned only in the constructor, so a record's
            /// identity stays fixed after creation.
            /// </summary>
            private int fhandle;

            private int fdeviceID;

            private DeviceFactory.FactoryInternDevice.SourceType ftype;

            private int fgear;

            private int fusedGear;

            private bool ftrainingStarted;

            private double fHeightDistance;

            private double flastSpeed;

            private double flastDistance;

            /// <summary>
            /// -1.0 until first set; see the constructor.
            /// </summary>
            private double flastTargetSpeed;

            private double flastTargetPitch;

            private bool fbutton1;

            private bool fbutton2;

            private bool fbutton3;

            private bool fbutton4;

            private bool fbutton5;

            private bool fbutton6;

            /// <summary>
            /// Old button snapshot, separate from fbutton1 to fbutton6 and written only through
            /// setOldButtonState.
            /// </summary>
            private bool fbutton1old;

            private bool fbutton2old;

            private bool fbutton3old;

            private bool fbutton4old;

            private bool fbutton5old;

            private bool fbutton6old;

            /// <summary>
            /// Six per-button counters, read and written together through getButtonCounter and
            /// setButtonCounter.
            /// </summary>
            private int fbutton1Counter;

            private int fbutton2Counter;

            private int fbutton3Counter;

            private int fbutton4Counter;

            private int fbutton5Counter;

            private int fbutton6Counter;

            /// <summary>
            /// Source values for the current and old snapshots, each stored with its set of flags.
            /// </summary>
            private int fbuttonSource;

            private int fbuttonSourceOld;

            private int fkreWheel;

            private int fkreKeys;

            private int fkrePanels;

            private bool fatEnd;

            /// <summary>
            /// One start value per panel key handled by setButtonPressStart.
            /// </summary>
            private long pressStartLeft;

            private long pressStartRight;

            private long pressStartUp;

            private long pressStartDown;

            private long pressStartMinus;

            private long pressStartPlus;

            private int lastOnlineStatus;
        }
    }
}
