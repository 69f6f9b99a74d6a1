// STAND-IN for the native serial-port object of the maker's WMLib (not available here): it holds a GCHandle of the System.IO.Ports.SerialPort that does the work.
using System;
using System.Runtime.InteropServices;

namespace WMLib
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SerialPort
    {
        public IntPtr port;
    }
}
