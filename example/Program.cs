using System;
using System.Text;
using PELLERIX.Binary;

namespace Example
{
    /// <summary>
    /// A short example of the libraries as their host uses them: the host's licence step first,
    /// then the libraries. Arguments: words for a binary message.
    /// </summary>
    public static unsafe class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                if (!PELLERIX.Binary.Common.Initialized)
                    PELLERIX.Binary.Common.Initialize();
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
            // A V2 message from the command line: its type, each argument as a string, then read back.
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

            BinMsgIOV2 read = new BinMsgIOV2();
            read.setBuffer(buf, len);
            int count = read.getIntValue();
            Console.Write("read back (type " + read.getMessageType() + "):");
            for (int i = 0; i < count; i++)
                Console.Write(" " + read.getStringValue());
            Console.WriteLine();
            return 0;
        }
    }
}
