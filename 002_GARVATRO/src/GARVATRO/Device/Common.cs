/*
 * Static helpers for device code: a native protection object that initializeDevice must create
 * before either Bluetooth lookup method will run, serial port listing from the Windows registry
 * split into Bluetooth and non-Bluetooth groups, Bluetooth discovery through InTheHand sockets
 * plus optional smart-device results, hex formatting of byte buffers, copying managed strings into
 * native std strings, and reading one WMI property. getSerialPorts, getBTSerialPorts and
 * getSerialPortNumbers all build on the same registry read in getPortMappings, so a failed read
 * gives empty lists rather than exceptions. getBlueToothPort and getBlueToothDevices check the
 * shared protection pointer and throw when it is unset or invalid.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Management;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;
using PELLERIX.DLLProtection;

namespace GARVATRO.Device
{
    public class Common
    {
        /// <summary>
        /// Native protection object shared by the whole process; null until initializeDevice stores
        /// one, and checked by Initialized and by both Bluetooth lookup methods.
        /// </summary>
        unsafe private static PELLERIX.DLLProtection.DLLProtection* protection = null;

        public enum DeviceType { dtBase, dtTrainer, dtErgoMeter, dtRuderGeraet, dtLaufband, dtPitchCrossTrainer };
        public enum PanelType { ptKeyboard, ptPanel, ptSK, ptZalvevex, ptRun711, ptCampa, ptChangYow, ptEPremium, ptEPremiumCampa };
        public enum GearPanelType { gptNone, gptCampa, gptChangYow, gptCampaEPremium };
        public enum DeviceDisplayType { ddtNone, ddtVGA, ddtDouble };

        public enum PanelDirection { pdTop, pdLeft, pdRight, pdBottom };
        public enum PanelKey { pkUp, pkLeft, pkRight, pkDown, pkMinus, pkPlus };
        public enum KeySymbols { ksNone, ksESC, ksMENU, ksPlus, ksMinus, ksReturn, ksUp, ksDown, ksLeft, ksRight, ksScaleIn, ksScaleOut, ksGradeUp, ksGradeDown, ksCameraLeft, ksCameraRight, ksFirstGearShiftUp, ksFirstGearShiftDown, ksSecondGearShiftUp, ksSecondGearShiftDown };

        /// <summary>
        /// Plain data holder for one found device; getBlueToothDevices fills PortAddress with the
        /// Bluetooth address as a 64-bit number and sets IsBTSmartDevice to false for classic
        /// discoveries.
        /// </summary>
        public class BTDevice
        {
            private long m_PortAddress;
            private string m_Name;
            private bool m_IsBTSmartDevice;

            public long PortAddress { get { return m_PortAddress; } set { m_PortAddress = value; } }
            public string Name { get { return m_Name; } set { m_Name = value; } }
            public bool IsBTSmartDevice { get { return m_IsBTSmartDevice; } set { m_IsBTSmartDevice = value; } }
        }

        /// <summary>
        /// One value from the SERIALCOMM registry key: Key is the value name (the device path) and
        /// Port is its data (the port name).
        /// </summary>
        private struct PortMapping
        {
            public string Key;
            public string Port;
        }

        /// <summary>
        /// Copies a managed string into a native wide std string. It copies the text to unmanaged
        /// UTF-16 memory, walks to the terminating null to get the length, builds os from that
        /// pointer and length, then frees the buffer. For "abc" the walk stops after three steps,
        /// so length is 3; an empty string gives 0 because the first char is already the
        /// terminator.
        /// </summary>
        unsafe public static void MarshalString(String s, std.string_wchar* os)
        {
            char* chars = (char*)Marshal.StringToHGlobalUni(s).ToPointer();
            char* current = chars;

            unsafe
            {
                if (*current != '\0')
                {
                    do current += 1;
                    while (*current != '\0');
                }
            }

            // Both pointers are char*, so the difference counts characters, not bytes.
            uint length = (uint)(current - chars);
            // NullTerminated = CLR strings are null-terminated.    
            std.basic_string_wchar.basic_string(os, chars, length);
            // basic_string reads from chars, so this free has to come after it.
            Marshal.FreeHGlobal(new IntPtr(chars)); 
        }

        /// <summary>
        /// Narrow counterpart of the wide overload: the text goes through the ANSI code page and
        /// the length counts bytes up to the first zero byte.
        /// </summary>
        unsafe public static void MarshalString(String s, std.string_char* os)
        {
            sbyte* chars = (sbyte*)Marshal.StringToHGlobalAnsi(s).ToPointer();
            sbyte* current = chars;

            unsafe
            {
                if (*current != '\0')
                {
                    do current += 1;
                    while (*current != '\0');
                }
            }

            int length = (int)(current - chars);
            std.basic_string_char.basic_string(os, chars, (uint)length);
            Marshal.FreeHGlobal(new IntPtr(chars));
        }

        /// <summary>
        /// True only once a protection object is stored and still reports itself valid; the null
        /// test comes first so IsValid never gets a null pointer.
        /// </summary>
        unsafe public static bool Initialized
        {
            get
            {
                return protection != null && PELLERIX.DLLProtection.DLLProtection.IsValid(protection);
            }
        }

        /// <summary>
        /// Creates the shared protection object keyed by the first eight bytes of the calling
        /// assembly's public key token (0 when the caller has no token), stores it in protection,
        /// and throws if it is not valid. Allocation and construction are separate native steps, so
        /// if Construct throws, the raw allocation is deleted and the exception rethrown.
        /// </summary>
        unsafe public static void initializeDevice()
        {
            // GetCallingAssembly names the assembly that called this method, so the key depends on
            // who calls initializeDevice.
            byte[] publicKeyToken = System.Reflection.Assembly.GetCallingAssembly().GetName().GetPublicKeyToken();
            long pk = 0;
            // A public key token is 8 bytes, exactly what ToInt64 reads; a null or empty token
            // leaves pk at 0.
            if (publicKeyToken != null && publicKeyToken.Length > 0)
                pk = BitConverter.ToInt64(publicKeyToken, 0);

            PELLERIX.DLLProtection.DLLProtection* pt1 = (PELLERIX.DLLProtection.DLLProtection*)PELLERIX.DLLProtection.DLLProtection.@new(16u);
            PELLERIX.DLLProtection.DLLProtection* created;
            try
            {
                // A null allocation skips construction and leaves created null.
                created = pt1 != null ? PELLERIX.DLLProtection.DLLProtection.Construct(pt1, pk) : null;
            }
            catch
            {
                PELLERIX.DLLProtection.DLLProtection.delete(pt1);
                throw;
            }
            // protection is assigned before the validity check, so after a failed check the
            // pointer is not null but Initialized still returns false.
            protection = created;

            if (!PELLERIX.DLLProtection.DLLProtection.IsValid(protection))
                throw new Exception("This is not allowed!");
        }

        /// <summary>
        /// Reads every value under HKLM\HARDWARE\DEVICEMAP\SERIALCOMM into key/port pairs. Any
        /// failure, including a missing key (OpenSubKey returns null, so GetValueNames throws), is
        /// traced and ends the read, returning whatever pairs were collected so far, possibly none.
        /// </summary>
        private static List<PortMapping> getPortMappings()
        {
            List<PortMapping> portMappings = new List<PortMapping>();
            Microsoft.Win32.RegistryKey rk = null;
            string key = null;
            try
            {
                rk = Microsoft.Win32.Registry.LocalMachine;
                rk = rk.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
                string[] value = rk.GetValueNames();
                for (int i = 0; i < value.Length; i++)
                {
                    key = value[i];
                    PortMapping pm = new PortMapping();
                    pm.Key = key;
                    // The cast expects string data; a value of another type throws and ends the
                    // loop through the catch below.
                    pm.Port = (string)rk.GetValue(key);
                    portMappings.Add(pm);
                }
                rk.Close();
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Common::getPortMappings: " + ex.Message);
            }
            return portMappings;
        }

        /// <summary>
        /// Returns the port names of all mappings whose device path does not start with \DEVICE\BT
        /// (ignoring case), that is the non-Bluetooth ports. A failure on one entry is traced and
        /// the remaining entries are still checked.
        /// </summary>
        public static List<string> getSerialPorts()
        {
            List<string> portNames = new List<string>();
            List<PortMapping> portMappings = getPortMappings();
            for (int i = 0; i < portMappings.Count; i++)
            {
                try
                {
                    PortMapping pm = portMappings[i];
                    if (pm.Key.StartsWith("\\DEVICE\\BT", StringComparison.CurrentCultureIgnoreCase))
                        continue;

                    portNames.Add(pm.Port);
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("Common::getSerialPorts: " + ex.Message);
                }
            }
            return portNames;
        }

        /// <summary>
        /// Keeps the ports whose second path segment starts with "BT", ignoring case. For the key
        /// \Device\BthModem0 the split gives [Device, BthModem0]; segment 1 starts with "Bt", which
        /// upper-cases to "BT", so its port is kept.
        /// </summary>
        public static List<string> getBTSerialPorts()
        {
            List<string> btPortNames = new List<string>();
            List<PortMapping> portMappings = getPortMappings();
            for (int i = 0; i < portMappings.Count; i++)
            {
                PortMapping pm = portMappings[i];
                if (pm.Key.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries)[1].Substring(0, 2).ToUpper() == "BT")
                    btPortNames.Add(pm.Port);
            }
            return btPortNames;
        }

        /// <summary>
        /// Parses what follows the first three characters of each non-Bluetooth port name and keeps
        /// only positive values: "COM12" gives 12, while a tail that is not an integer, or is 0, is
        /// dropped.
        /// </summary>
        public static List<int> getSerialPortNumbers()
        {
            List<string> portNames = getSerialPorts();
            List<int> result = new List<int>();
            for (int i = 0; i < portNames.Count; i++)
            {
                string portName = portNames[i];
                int portNum = 0;
                if (int.TryParse(portName.Substring(3), out portNum) && portNum > 0)
                    result.Add(portNum);
            }
            return result;
        }

        /// <summary>
        /// Finds port names assigned to a Bluetooth address by scanning
        /// HKLM\SYSTEM\CurrentControlSet\Enum\BTHENUM two levels deep. Each instance subkey whose
        /// name contains the address as 12 upper-case hex digits adds the PortName value from its
        /// Device Parameters subkey, if it is not empty. Registry errors are swallowed, so the
        /// result may be empty; only a missing or invalid protection object raises an exception.
        /// </summary>
        unsafe public static List<string> getBlueToothPort(long btAddr)
        {
            if (protection == null || !PELLERIX.DLLProtection.DLLProtection.IsValid(protection))
                throw new Exception("NOT INITIALIZED!");

            // X12 pads to 12 upper-case digits: 0x1A2B3C4D5E6F becomes "1A2B3C4D5E6F" and 0x1234
            // becomes "000000001234".
            String addressHex = btAddr.ToString("X12");
            List<string> btPorts = new List<string>();
            try
            {
                using RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                using RegistryKey bthEnum = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM");
                if (bthEnum != null)
                {
                    string[] deviceKeyNames = bthEnum.GetSubKeyNames();
                    for (int i = 0; i < deviceKeyNames.Length; i++)
                    {
                        string deviceKeyName = deviceKeyNames[i];
                        using RegistryKey deviceKey = bthEnum.OpenSubKey(deviceKeyName);
                        if (deviceKey != null)
                        {
                            string[] instanceKeyNames = deviceKey.GetSubKeyNames();
                            for (int j = 0; j < instanceKeyNames.Length; j++)
                            {
                                string instanceKeyName = instanceKeyNames[j];
                                // Contains is case-sensitive, so the instance name has to carry
                                // the address in upper case to match.
                                if (instanceKeyName.Contains(addressHex))
                                {
                                    using RegistryKey instanceKey = deviceKey.OpenSubKey(instanceKeyName);
                                    if (instanceKey != null)
                                    {
                                        using RegistryKey parametersKey = instanceKey.OpenSubKey("Device Parameters");
                                        if (parametersKey != null)
                                        {
                                            try
                                            {
                                                string portname = (string)parametersKey.GetValue("PortName");
                                                // A missing value reads as null and a blank one as
                                                // an empty string; neither is added.
                                                if (portname != "" && portname != null)
                                                    btPorts.Add(portname);
                                            }
                                            catch (Exception) { }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return btPorts;
        }

        /// <summary>
        /// Lists up to 10 classic Bluetooth devices through InTheHand's BluetoothClient, wraps each
        /// as a BTDevice, then appends BLE devices when DeviceFactory.ActivateBTSmartDevices is
        /// set. Discovery errors are swallowed, so a failed inquiry still returns the BLE list, or
        /// an empty list.
        /// </summary>
        unsafe public static List<BTDevice> getBlueToothDevices()
        {
            if (protection == null || !PELLERIX.DLLProtection.DLLProtection.IsValid(protection))
                throw new Exception("NOT INITIALIZED!");

            BTDevice device;
            List<BTDevice> btDevices = new List<BTDevice>();
            BluetoothClient btClient = null;
            BluetoothDeviceInfo[] discovered = null;

            try
            {
                btClient = new BluetoothClient();
                discovered = btClient.DiscoverDevices(10, true, true, false, false);

                foreach (BluetoothDeviceInfo info in discovered)
                {
                    device = new BTDevice();
                    device.PortAddress = info.DeviceAddress.ToInt64();
                    device.Name = info.DeviceName;
                    device.IsBTSmartDevice = false;
                    btDevices.Add(device);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The client is disposed even when discovery throws, and before the BLE lookup
                // runs.
                if (btClient != null)
                    btClient.Dispose();
            }

            if (DeviceFactory.ActivateBTSmartDevices)
                btDevices.AddRange(BTSmartDevice.GetBLEDevices());

            return btDevices;
        }

        /// <summary>
        /// Formats each byte as two lower-case hex digits, optionally prefixed with 0x: {0x0A,
        /// 0xFF} gives "0aff", or "0x0aff" with the prefix.
        /// </summary>
        public static string toHex(byte[] buffer, bool with0x)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (with0x)
                sb.Append("0x");
            for (int i = 0; i < buffer.Length; ++i)
            {
                byte b = buffer[i];
                // Convert.ToString(b, 16) drops the leading zero for values below 16, so it is
                // added here to keep two digits per byte.
                if (b < 16) sb.Append("0");
                sb.Append(Convert.ToString(b, 16));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same formatting over a raw pointer; reads exactly len bytes, so that many must be
        /// readable. A len of 0 or less yields only the prefix, or an empty string.
        /// </summary>
        unsafe public static string toHex(byte* buffer, int len, bool with0x)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (with0x)
                sb.Append("0x");
            for (int i = 0; i < len; ++i)
            {
                byte b = buffer[i];
                if (b < 16) sb.Append("0");
                sb.Append(Convert.ToString(b, 16));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shorthand that always adds the 0x prefix.
        /// </summary>
        unsafe public static string toHex(byte* buffer, int len)
        {
            return toHex(buffer, len, true);
        }

        /// <summary>
        /// Returns the trimmed text of wmiProperty from the first instance of wmiClass that yields
        /// one. It returns an empty string when there are no instances or every read throws, for
        /// example when the property is null and ToString fails, in which case the next instance is
        /// tried. Each visited instance is disposed by the finally, including the one that breaks
        /// the loop.
        /// </summary>
        public static string Identifier(string wmiClass, string wmiProperty)
        {
            string result = "";
            using ManagementClass managementClass = new ManagementClass(wmiClass);
            using ManagementObjectCollection instances = managementClass.GetInstances();
            foreach (ManagementObject mo in instances)
            {
                if (result == "")
                {
                    try
                    {
                        result = mo[wmiProperty].ToString().Trim();
                        break;
                    }
                    catch (Exception) { }
                    finally { mo.Dispose(); }
                }
            }
            return result;
        }
    }
}
