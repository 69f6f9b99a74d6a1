using System;
using System.IO;
using System.Text;
using System.Xml;
using PELLERIX.Binary;
using GARVATRO.Database;
using GARVATRO.Device;

namespace Example
{
    /// <summary>
    /// A short example of the libraries as their host uses them: the host's licence step first,
    /// then the libraries. Arguments: a database file, an XML file to export a user to, and
    /// optionally a device-list zip; all arguments also make up a binary message.
    /// </summary>
    public static unsafe class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                if (!PELLERIX.Binary.Common.Initialized)
                    PELLERIX.Binary.Common.Initialize();
                if (!GARVATRO.Device.Common.Initialized)
                    GARVATRO.Device.Common.initializeDevice();
            }
            catch (Exception e)
            {
                Console.WriteLine("Licence: " + e.Message);
                return 1;
            }
            return Run(args);
        }

        public static int Run(string[] args)
        {
            Message(args);
            if (args.Length >= 2)
                Database(args[0], args[1]);
            Devices(args.Length >= 3 ? args[2] : null);
            return 0;
        }

        // A V2 message from the command line: each argument as a string, then read back.
        private static void Message(string[] args)
        {
            BinMsgIOV2 msg = new BinMsgIOV2();
            msg.initWriter();
            msg.writeMessageType(1);
            msg.writeIntValue(args.Length);
            foreach (string a in args)
                msg.writeStringValue(a);
            byte* buf;
            int len = msg.getBuffer(&buf, true);
            StringBuilder hex = new StringBuilder();
            for (int i = 0; i < len; i++)
                hex.Append(buf[i].ToString("x2"));
            Console.WriteLine("message: " + hex);

            // A reader takes the message as it arrives from a stream: the magic, then the message.
            BinMsgIOV2 read = new BinMsgIOV2();
            read.initReader();
            read.addReaderBuf(buf, len);
            read.reset();
            int count = read.getIntValue();
            Console.Write("read back (type " + read.getMessageType() + "):");
            for (int i = 0; i < count; i++)
                Console.Write(" " + read.getStringValue());
            Console.WriteLine();
        }

        // Opens (or creates) the database, adds a user and exports it to the XML file.
        private static void Database(string dbFile, string xmlFile)
        {
            DB db = DB.Instance;
            db.DatabaseFilename = Path.GetFullPath(dbFile);
            db.openDB();
            Console.WriteLine("database " + db.DatabaseFilename + ": version " + db.version() + (db.isDBNew() ? ", new" : ", existing"));
            User user = new User(db);
            user.FirstName = "Erika";
            user.create("Muster", db.getRoot());
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("User");
            doc.AppendChild(root);
            user.toXml(root, doc);
            doc.Save(xmlFile);
            Console.WriteLine("user " + user.ID + " written to " + xmlFile);
            DB.killInstance();
        }

        // Adds a demo device to the factory and prints what it reports; loads a device list if named.
        private static void Devices(string deviceListZip)
        {
            DeviceFactory factory = DeviceFactory.Instance;
            DeviceBase demo = factory.AddDemoDevice(101);
            Console.WriteLine("driver loaded: " + factory.isDLLLoaded() + ", devices: " + factory.getDeviceCount());
            Console.WriteLine("demo device " + demo.DeviceID + ": handle " + demo.Handle + ", demo " + factory.getIsDemoByIndex(0) + ", gear " + factory.getGear(demo.Handle));
            if (deviceListZip != null)
            {
                GARVATRO.DeviceList.DeviceList list = new GARVATRO.DeviceList.DeviceList(deviceListZip);
                Console.WriteLine("device list loaded: " + list.ListLoaded + ", version " + list.Version + ", " + list.Devices.Count + " devices");
                foreach (GARVATRO.DeviceList.Device device in list.Devices)
                    Console.WriteLine("  " + device.DeviceID + " " + device.DeviceName + " (" + list.getClassDescription(device.DeviceID) + ")");
            }
            DeviceFactory.killInstance();
        }
    }
}
