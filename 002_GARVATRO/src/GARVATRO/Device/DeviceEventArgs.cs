using System;

namespace GARVATRO.Device
{
    /// <summary>
    /// A key of a key panel, sent through DeviceFactory.OnKeyPanel.
    /// </summary>
    public class KeyPanelEventArgs : EventArgs
    {
        public KeyPanelEventArgs(int handle, Common.KeySymbols key, KeyEventSource source)
        {
            Handle = handle;
            Key = key;
            Source = source;
        }

        public int Handle { get; private set; }
        public Common.KeySymbols Key { get; private set; }
        public KeyEventSource Source { get; private set; }
    }

    /// <summary>
    /// A key or the wheel of a controller, sent through DeviceFactory.OnController.
    /// </summary>
    public class ControllerEventArgs : EventArgs
    {
        public ControllerEventArgs(int handle, ControllerKeys key, int value)
        {
            Handle = handle;
            Key = key;
            Value = value;
        }

        public int Handle { get; private set; }
        public ControllerKeys Key { get; private set; }
        public int Value { get; private set; }
    }

    /// <summary>
    /// The online status of a device (as DeviceFactory.getLastOnlineStatus keeps it), sent through
    /// DeviceFactory.OnDeviceOnlineStatus.
    /// </summary>
    public class DeviceOnlineStatusEventArgs : EventArgs
    {
        public DeviceOnlineStatusEventArgs(int handle, int status)
        {
            Handle = handle;
            Status = status;
        }

        public int Handle { get; private set; }
        public int Status { get; private set; }
    }
}
