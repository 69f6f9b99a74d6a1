/*
 * Loads a device catalogue from a password-protected ZIP archive and answers lookups against it.
 * The constructor extracts the INI entry into memory, decodes it as code page 1252 and reads it
 * line by line, turning each "Klasse", "Keyboard" and "Geraet" record into a DeviceClass,
 * DeviceKeyboard or Device and keeping the last "Version" value. The lists filled there are the
 * state shared by every property and lookup method, so lookups only return data after a successful
 * construction. Lookups scan the lists linearly and take the first match, returning either an
 * index of -1 or a freshly created object when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GARVATRO.Device;
using System.IO;
using System.Runtime.InteropServices;
using Ionic.Zip;
using System.Diagnostics;
using System.Globalization;

namespace GARVATRO.DeviceList
{
    public class DeviceList
    {
        /// <summary>
        /// Set to true only after the whole INI entry has been read without an exception; callers
        /// read it through ListLoaded.
        /// </summary>
        internal bool listLoaded;
        /// <summary>
        /// Stays 0 unless a "Version" line is parsed.
        /// </summary>
        internal int version;
        /// <summary>
        /// Filled in file order, so with duplicate names the lookups below find the earlier record.
        /// </summary>
        internal List<DeviceClass> classes;
        internal List<Device> devices;
        internal List<Device> excludedDevices;
        internal List<DeviceKeyboard> keyboards;

        /// <summary>
        /// The constructor of the Device List
        /// </summary>
        /// <param name="filename">DeviceList.ZIP with the INI-file</param>
        public DeviceList(String filename)
        {
            //Nur Felder auf initialer Wertebelegung setzen!
            if (!Common.Initialized)
                throw new Exception("NOT INITIALIZED!");

            // The fields are reset before the try block, so a failed load still leaves non-null
            // lists. Records parsed before the exception stay in them while listLoaded remains
            // false.
            listLoaded = false;
            version = 0;
            classes = new List<DeviceClass>();
            devices = new List<Device>();
            excludedDevices = new List<Device>();
            keyboards = new List<DeviceKeyboard>();

            try
            {
                using ZipFile zip = ZipFile.Read(filename);
                // The password is set before the entry is looked up and extracted, because
                // extraction decrypts the entry with it.
                zip.Password = "ZIP_PASSWORD_PLACEHOLDER";

                // If the archive has no entry of this name, the extraction below fails, and the
                // catch block records the error with ListLoaded left false.
                ZipEntry zipEntry = zip["GERAETE.INI"];
                MemoryStream mStream = new MemoryStream();
                zipEntry.Extract(mStream);
                // Extraction leaves the position at the end of the stream, so it is rewound before
                // the reader starts.
                mStream.Position = 0;

                // Code page 1252 is used so umlauts in names and directory names decode as single
                // bytes. On .NET the code page comes from the code-pages provider.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                StreamReader sr = new StreamReader(mStream, Encoding.GetEncoding(1252));

                //GeraeteINI read one line
                while (!sr.EndOfStream)
                {
                    String line = sr.ReadLine();

                    // Lines without "=" (blank lines, section headers) are skipped.
                    if (line.Contains("="))
                    {
                        // A ";" starts a comment, so a line is only a record when its first "="
                        // comes before its first ";". For example "; Klasse=x" is skipped, while
                        // "Version=3 ; note" is kept.
                        if (!line.Contains(";") || (line.IndexOf("=") < line.IndexOf(";")))
                        {
                            String strValue;

                            //point as dec sep
                            NumberFormatInfo provider = new NumberFormatInfo();
                            provider.NumberDecimalSeparator = ".";

                            // The key is not trimmed, so "Version = 3" yields the key "Version "
                            // and matches none of the branches below.
                            string name = line.Substring(0, line.IndexOf("="));
                            // For every record type except "Version", a trailing comment stays in
                            // strRest and ends up in the last comma-separated field.
                            String strRest = line.Substring(name.Length + 1);

                            string[] parameters;

                            int val;
                            double valD;

                            if (name == "Version")
                            {
                                // Only the Version value has its trailing comment removed before
                                // conversion.
                                if (strRest.Contains(";"))
                                    strRest = strRest.Substring(0, strRest.IndexOf(";"));

                                // A non-numeric value throws here and aborts the whole load via
                                // the catch block.
                                version = Convert.ToInt32(strRest);
                            }
                            else if (name == "Klasse")
                            {
                                //split Partikel
                                parameters = strRest.Split(new String[] { "," }, StringSplitOptions.None);
                                //Leerzeichen löschen
                                for (int x = 0; x < parameters.Length; x++) parameters[x] = parameters[x].Trim();

                                // Class records with fewer than 11 fields are dropped silently,
                                // and fields beyond the 11th are ignored.
                                if (parameters.Length >= 11)
                                {
                                    DeviceClass dc = new DeviceClass();
                                    strValue = parameters[0];
                                    dc.name = strValue;
                                    val = Convert.ToInt32(parameters[1]);
                                    dc.devType = val;
                                    strValue = parameters[2];
                                    dc.dirName = strValue;
                                    val = Convert.ToInt32(parameters[3]);
                                    dc.langIndex = val;
                                    valD = Convert.ToDouble(parameters[4], provider);
                                    dc.normSpeed60RPM = valD;
                                    valD = Convert.ToDouble(parameters[5], provider);
                                    dc.powerFactor = valD;
                                    valD = Convert.ToDouble(parameters[6], provider);
                                    dc.minValue = valD;
                                    valD = Convert.ToDouble(parameters[7], provider);
                                    dc.maxValue = valD;
                                    val = Convert.ToInt32(parameters[8]);
                                    dc.stepWidth = val;
                                    // The inclination limits are stored multiplied by ten, for
                                    // example "1.5" becomes 15.0 and "-2" becomes -20.0.
                                    valD = Convert.ToDouble(parameters[9], provider) * 10.0;
                                    dc.minInclination = valD;
                                    valD = Convert.ToDouble(parameters[10], provider) * 10.0;
                                    dc.maxInclination = valD;

                                    classes.Add(dc);
                                }
                            }
                            else if (name == "Keyboard")
                            {
                                //split Partikel
                                parameters = strRest.Split(new String[] { "," }, StringSplitOptions.None);
                                //Leerzeichen löschen
                                for (int x = 0; x < parameters.Length; x++)
                                    parameters[x] = parameters[x].Trim();

                                // Keyboard records need at least 15 fields, otherwise they are
                                // skipped without notice.
                                if (parameters.Length >= 15)
                                {
                                    DeviceKeyboard kb = new DeviceKeyboard();
                                    kb.Name = parameters[0];
                                    kb.UseKR = false;
                                    kb.UseSI = false;
                                    kb.UseTIKP = false;

                                    // Exactly one interface flag is set, chosen by an exact,
                                    // case-sensitive match of the second field. Any other value
                                    // leaves all of them at their defaults.
                                    if (parameters[1] == "TIKP")
                                        kb.UseTIKP = true;
                                    else if (parameters[1] == "KR")
                                        kb.UseKR = true;
                                    else if (parameters[1] == "SI4711")
                                        kb.UseSI = true;
                                    else if (parameters[1] == "KRE")
                                        kb.UseKRE = true;

                                    // Only the literal "1" counts as true; "yes", "true" or "01"
                                    // give false.
                                    kb.HasGearPanels = parameters[2] == "1" ? true : false;
                                    kb.HasLightShow = parameters[3] == "1" ? true : false;

                                    // The eleven mask fields are read in fixed order from fields 4
                                    // to 14, and any non-integer value aborts the whole load.
                                    kb.MinusMask = Convert.ToInt32(parameters[4]);
                                    kb.PlusMask = Convert.ToInt32(parameters[5]);
                                    kb.LeftMask = Convert.ToInt32(parameters[6]);
                                    kb.RightMask = Convert.ToInt32(parameters[7]);
                                    kb.UpMask = Convert.ToInt32(parameters[8]);
                                    kb.DownMask = Convert.ToInt32(parameters[9]);
                                    kb.OKMask = Convert.ToInt32(parameters[10]);
                                    kb.ExtLeftUpMask = Convert.ToInt32(parameters[11]);
                                    kb.ExtLeftDownMask = Convert.ToInt32(parameters[12]);
                                    kb.ExtRightUpMask = Convert.ToInt32(parameters[13]);
                                    kb.ExtRightDownMask = Convert.ToInt32(parameters[14]);

                                    keyboards.Add(kb);
                                }
                            }
                            else if (name == "Geraet")
                            {
                                String deviceName;
                                String dirName;
                                String info;
                                int deviceID;
                                int minVE;
                                int maxVE;
                                int ca;

                                //split Partikel
                                parameters = strRest.Split(new String[] { "," }, StringSplitOptions.None);
                                //Leerzeichen löschen
                                for (int x = 0; x < parameters.Length; x++)
                                    parameters[x] = parameters[x].Trim();

                                // Device records need at least 12 fields, otherwise they are
                                // skipped without notice.
                                if (parameters.Length >= 12)
                                {
                                    Device device = new Device();
                                    deviceID = Convert.ToInt32(parameters[0]);
                                    device.deviceID = deviceID;
                                    dirName = parameters[1];
                                    device.className = dirName;
                                    deviceName = parameters[2];
                                    device.deviceName = deviceName;
                                    info = parameters[3];
                                    device.rsID = info;
                                    // An empty min or max field becomes 0. A device with both
                                    // empty therefore only matches ve 0 in searchDevice's range
                                    // checks.
                                    minVE = parameters[4] != "" ? Convert.ToInt32(parameters[4]) : 0;
                                    device.minVE = minVE;
                                    maxVE = parameters[5] != "" ? Convert.ToInt32(parameters[5]) : 0;
                                    device.maxVE = maxVE;
                                    ca = Convert.ToInt32(parameters[6]);
                                    device.CA = ca;
                                    valD = Convert.ToDouble(parameters[7], provider);
                                    device.kjFactor = valD;
                                    device.Info = parameters[8];
                                    val = Convert.ToInt32(parameters[9]);

                                    // The wait value is taken in steps of 100: "5" becomes 500 and
                                    // "50" becomes 5000. Values outside 1..50, such as "0" or
                                    // "60", fall back to 3000.
                                    if (val >= 1 && val <= 50)
                                        val = val * 100;
                                    else
                                        val = 3000;

                                    device.waitAfterRS = val;
                                    val = Convert.ToInt32(parameters[10]);
                                    device.Baudrate = val;
                                    device.KeyboardName = parameters[11];

                                    // Each feature is enabled when its character occurs anywhere
                                    // in the Info field, case-sensitively. For example, Info "0AK"
                                    // sets LeadingZero, AlternativeSelectionNeeded and KillPeaks,
                                    // while "a" sets nothing.
                                    if (device.Info.Contains("0"))
                                        device.features.LeadingZero = true;

                                    if (device.Info.Contains("2"))
                                        device.features.SecondPortNeeded = true;

                                    if (device.Info.Contains(";"))
                                        device.features.SupportsSemicolon = true;

                                    if (device.Info.Contains("A"))
                                        device.features.AlternativeSelectionNeeded = true;

                                    if (device.Info.Contains("E"))
                                        device.features.SupportsES1AndES2 = true;

                                    if (device.Info.Contains("F"))
                                        device.features.SupportsSI4711 = true;

                                    if (device.Info.Contains("G"))
                                        device.features.DeviceUserNeeded = true;

                                    if (device.Info.Contains("K"))
                                        device.features.KillPeaks = true;

                                    if (device.Info.Contains("L"))
                                        device.features.LoadCurrentValuesPossible = true;

                                    if (device.Info.Contains("M"))
                                        device.features.AnimationSupported = true;

                                    if (device.Info.Contains("P"))
                                        device.features.NoZeroOnNoPulse = true;

                                    if (device.Info.Contains("R"))
                                        device.features.RecoveryPulseCorrect = true;

                                    if (device.Info.Contains("S"))
                                        device.features.NeedsReset = true;

                                    if (device.Info.Contains("T"))
                                        device.features.DeviceControlPossible = true;

                                    if (device.Info.Contains("U"))
                                        device.features.DeviceCoursesBinaryFormat = true;

                                    if (device.Info.Contains("X"))
                                        device.features.DeviceCoursesXMLFormat = true;

                                    if (device.Info.Contains("B"))
                                        device.features.FixBaudrate = true;

                                    if (device.Info.Contains("C"))
                                        device.features.LockButtons = true;

                                    if (device.Info.Contains("W"))
                                        device.features.FirmwareUpdate = true;

                                    if (device.Info.Contains("V"))
                                        device.features.SpeedOverride = true;

                                    devices.Add(device);
                                }
                            }
                        }
                    }
                }//while (!sr.EndOfStream)

                // Reached only when every line was read without an exception.
                listLoaded = true;

                mStream.Dispose();
            }
            catch (Exception exc)
            {
                // Any failure is only written to the trace; the constructor does not rethrow, so
                // callers must check ListLoaded.
                Trace.WriteLine("DeviceList::DeviceList: " + exc.Message);
            }
        }

        /// <summary>
        /// Read only property  for the version of the device list load from the device processing program
        /// </summary>
        public int Version { get { return version; } }

        /// <summary>
        /// Zugriff auf die Device Class List aus der Device List
        /// </summary>
        public List<DeviceClass> DeviceClasses { get { return classes; } }

        /// <summary>
        /// Zugriff auf die Device List 
        /// </summary>
        public List<Device> Devices { get { return devices; } }

        /// <summary>
        /// Read only property with excluded devices for the version of the device list load from the device processing program.
        /// </summary>
        public List<Device> ExcludedDevices { get { return excludedDevices; } }

        /// <summary>
        /// Zugriff auf die Tastaturen
        /// </summary>
        public List<DeviceKeyboard> Keyboards { get { return this.keyboards; } }

        /// <summary>
        /// The getter's bool is marshalled as a single byte for interop callers.
        /// </summary>
        public bool ListLoaded { [return: MarshalAs(UnmanagedType.U1)] get { return listLoaded; } }

        /// <summary>
        /// Returns the DeviceClass with a class description
        /// </summary>
        /// <param name="name">Class description</param>
        /// <returns>new DeviceClass() is returned if class is not found</returns>
        public DeviceClass getClassByName(String name)
        {
            int i;
            // The fallback is a new, unfilled DeviceClass, so callers cannot tell a miss from a
            // class record except by its contents.
            DeviceClass r = new DeviceClass();

            for (i = 0; i < classes.Count; i++)
            {
                DeviceClass dc = classes[i];

                if (dc.name == name)
                {
                    r = classes[i];
                    break;
                }
            }
            return r;
        }

        /// <summary>
        /// Same first-match scan as getClassByName, but a miss is reported as -1.
        /// </summary>
        public int getClassIndexByName(String name)
        {
            int i;

            for (i = 0; i < classes.Count; i++)
            {
                DeviceClass dc = classes[i];

                if (dc.name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the first keyboard whose Name matches exactly, or a new, unfilled DeviceKeyboard
        /// when none does.
        /// </summary>
        public DeviceKeyboard getKeyboardByName(String name)
        {
            int i;
            DeviceKeyboard r = new DeviceKeyboard();

            for (i = 0; i < keyboards.Count; i++)
            {
                DeviceKeyboard kb = keyboards[i];

                if (kb.Name == name)
                {
                    r = keyboards[i];
                    break;
                }
            }
            return r;
        }

        /// <summary>
        /// Same first-match scan as getKeyboardByName, but a miss is reported as -1.
        /// </summary>
        public int getKeyboardIndexByName(String name)
        {
            int i;

            for (i = 0; i < keyboards.Count; i++)
            {
                DeviceKeyboard kb = keyboards[i];

                if (kb.Name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        public Device getDeviceByID(int deviceID)
        {
            int i;
            Device r = new Device();
            // A deviceID of -1 marks the not-found result, so callers test for it. A catalogue
            // device with ID -1 would look the same as a miss.
            r.deviceID = -1;

            for (i = 0; i < devices.Count; i++)
            {
                Device de = devices[i];

                if (de.deviceID == deviceID)
                {
                    r = devices[i];
                    break;
                }
            }
            return r;
        }

        /// <summary>
        /// Index of the first device with this ID, or -1 when there is none.
        /// </summary>
        public int getDeviceIndexByID(int deviceID)
        {
            int i;

            for (i = 0; i < devices.Count; i++)
            {
                Device de = devices[i];

                if (de.deviceID == deviceID)
                {
                    return i;
                }
            }
            return -1;
        }

        public Device getDeviceByRSID(String rsID)
        {
            int i;
            // Matches rsID exactly and case-sensitively; a miss returns a new Device with deviceID
            // -1.
            Device r = new Device();
            r.deviceID = -1;

            for (i = 0; i < devices.Count; i++)
            {
                Device de = devices[i];

                if (de.rsID == rsID)
                {
                    r = devices[i];
                    break;
                }
            }
            return r;
        }

        /// <summary>
        /// Both rsID and deviceName must match exactly and case-sensitively. The first such device
        /// wins, and a miss is marked with deviceID -1.
        /// </summary>
        public Device getDeviceByKI(String hw, String name)
        {
            int i;
            Device r = new Device();
            r.deviceID = -1;

            for (i = 0; i < devices.Count; i++)
            {
                Device de = devices[i];

                if (de.rsID == hw)
                {
                    if (de.deviceName == name)
                    {
                        r = devices[i];
                        break;
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Candidates are devices whose rsID equals either id or kiID, in list order.
        /// </summary>
        public List<Device> searchDevice(String id, String kiID, String name, int ca, int ve)
        {
            int i;
            List<Device> result = new List<Device>();

            for (i = 0; i < devices.Count; i++)
            {
                Device d = devices[i];

                if (d.rsID == kiID || d.rsID == id)
                {
                    // With a name given, a device whose name matches case-insensitively and whose
                    // range holds ve becomes the sole result and ends the search.
                    if (name != "")
                    {
                        // A device with a matching name whose range does not hold ve is neither
                        // added nor ends the search.
                        if (string.Compare(devices[i].deviceName, name, true) == 0)
                        {
                            if (ve >= devices[i].minVE && ve <= devices[i].maxVE)
                            {
                                //Treffer, wir gehen hier raus
                                result.Clear();
                                Device device = devices[i];
                                result.Add(device);
                                break;
                            }
                        }
                        else
                        {
                            // Candidates with a different name are collected, so when no exact hit
                            // exists the caller gets all other-named devices for that hardware ID.
                            Device device = devices[i];
                            result.Add(device);
                        }
                    }
                    else
                    {
                        // Without a name, a device ca of 0 acts as a wildcard that fits every
                        // requested ca.
                        if (devices[i].ca == 0 || devices[i].ca == ca)
                        {
                            // A ca-compatible device is only added when ve lies inside its
                            // inclusive range. For example, with range 1..5, ve 5 is added and ve
                            // 6 is not.
                            if (ve >= devices[i].minVE && ve <= devices[i].maxVE)
                            {
                                Device device = devices[i];
                                result.Add(device);
                            }

                            // The search stops at the first device whose ca equals the request,
                            // even if its range did not hold ve. For example, with a ca 0 device
                            // and then a ca 3 device (both 1..5), a search for ca 3 and ve 2
                            // returns both and looks no further.
                            if (devices[i].ca == ca)
                                break;
                        }
                    }
                }
            }
            return result;
        }

        public Common.DeviceType devTypeByDevID(int deviceID)
        {
            // There is no existence check: an unknown ID passes the not-found Device on, and the
            // class lookup then yields its own fallback object.
            Device device = getDeviceByID(deviceID);
            DeviceClass dc = getClassByName(device.className);

            // The stored integer is cast to the enum without range validation.
            return (Common.DeviceType) dc.devType;
        }

        public String getClassDescription(int deviceID)
        {
            // Chains the two lookups like devTypeByDevID and returns the matching class's
            // Description.
            Device device = getDeviceByID(deviceID);
            DeviceClass dc = getClassByName(device.className);

            return dc.Description;
        }

        public String getDeviceName(int deviceID)
        {
            // For an unknown ID this is the deviceName of the freshly created not-found Device.
            Device device = getDeviceByID(deviceID);

            return device.deviceName;
        }
    }
}
