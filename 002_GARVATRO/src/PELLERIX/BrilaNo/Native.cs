using System;
using System.Runtime.InteropServices;

namespace PELLERIX.BrilaNo
{
    /// <summary>
    /// The native helpers ZalvevexDevice2 calls: unmanaged memory, the Kermit frame buffer and the
    /// serial port (handed on to System.IO.Ports).
    /// </summary>
    internal static unsafe class Native
    {
        public static void* @new(uint size)
        {
            return NativeMemory.AllocZeroed(size);
        }

        public static void delete(void* p)
        {
            if (p != null)
                NativeMemory.Free(p);
        }

        public static void* AllocBytes(uint count)
        {
            return NativeMemory.AllocZeroed(count);
        }

        /// <summary>
        /// The native packet object is the buffer a received frame is read into (MARK first, LEN
        /// giving its length); constructing it leaves it empty.
        /// </summary>
        public static Packet* ConstructPacket(Packet* p)
        {
            ((byte*)p)[0] = 0;
            return p;
        }

        /// <summary>Opens the port (8 data bits, no parity, one stop bit, no handshake); throws when it cannot.</summary>
        public static WMLib.SerialPort* SerialPortOpen(string name, int baudRate)
        {
            System.IO.Ports.SerialPort sp = new System.IO.Ports.SerialPort(name, baudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
            sp.Handshake = System.IO.Ports.Handshake.None;
            sp.Open();
            WMLib.SerialPort* p = (WMLib.SerialPort*)@new((uint)sizeof(WMLib.SerialPort));
            p->port = GCHandle.ToIntPtr(GCHandle.Alloc(sp));
            return p;
        }

        private static System.IO.Ports.SerialPort port(WMLib.SerialPort* p)
        {
            if (p == null || p->port == IntPtr.Zero)
                return null;
            return (System.IO.Ports.SerialPort)GCHandle.FromIntPtr(p->port).Target;
        }

        public static bool SerialPortIsOpen(WMLib.SerialPort* p)
        {
            System.IO.Ports.SerialPort sp = port(p);
            return sp != null && sp.IsOpen;
        }

        /// <summary>Takes one waiting byte; false at once when none is waiting.</summary>
        public static bool SerialPortReadChar(WMLib.SerialPort* p, byte* c)
        {
            try
            {
                System.IO.Ports.SerialPort sp = port(p);
                if (sp != null && sp.IsOpen && sp.BytesToRead > 0)
                {
                    int b = sp.ReadByte();
                    if (b > -1)
                    {
                        *c = (byte)b;
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool SerialPortWrite(WMLib.SerialPort* p, byte* buf, int len)
        {
            try
            {
                byte[] bytes = new byte[len];
                Marshal.Copy((IntPtr)buf, bytes, 0, len);
                port(p).Write(bytes, 0, len);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Closes the port and frees the object.</summary>
        public static void SerialPortClose(WMLib.SerialPort* p)
        {
            if (p == null)
                return;
            System.IO.Ports.SerialPort sp = port(p);
            if (sp != null)
            {
                try
                {
                    sp.Close();
                }
                catch (Exception)
                {
                }
                GCHandle.FromIntPtr(p->port).Free();
            }
            delete(p);
        }
    }
}
