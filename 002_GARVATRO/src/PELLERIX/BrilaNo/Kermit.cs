using System;
using System.Collections.Generic;

namespace PELLERIX.BrilaNo
{
    /// <summary>
    /// The Kermit file-transfer protocol, sending side, as the console's boot loader takes a
    /// firmware image. A packet is MARK (SOH), LEN, SEQ, TYPE, DATA, CHECK and the end-of-line
    /// character; LEN, SEQ and the numbers in the Send-Init data are sent as tochar(n) = n + 32,
    /// LEN counts the characters from SEQ through CHECK, SEQ runs modulo 64 and CHECK is the
    /// one-character checksum (type 1). The Send-Init data and that of its answer go literally; in
    /// other packets control characters in DATA are sent as the control prefix
    /// (QCTL, '#') followed by the character XOR 64, the prefix itself as "##"; bytes with the
    /// eighth bit set go out unprefixed (8-bit channel, no 8th-bit prefixing, no repeat counts,
    /// normal packets only). An instance holds the parameters agreed in the Send-Init exchange.
    /// </summary>
    public partial class Kermit
    {
        public const byte MARK = 0x01;

        /// <summary>The longest packet either side may ask for (LEN field of a normal packet).</summary>
        public const int MAXLEN = 94;

        /// <summary>Until the receiver's Send-Init answer arrives, the protocol's defaults hold.</summary>
        protected int maxl = 80;
        protected int time = 5;
        protected int npad = 0;
        protected byte padc = 0;
        protected byte eol = 13;
        protected byte qctl = (byte)'#';

        public Kermit()
        {
        }

        protected Kermit(Kermit parameters)
        {
            maxl = parameters.maxl;
            time = parameters.time;
            npad = parameters.npad;
            padc = parameters.padc;
            eol = parameters.eol;
            qctl = parameters.qctl;
        }

        /// <summary>Seconds the receiver asked the sender to wait for an answer.</summary>
        public int Timeout
        {
            get { return time; }
        }

        public static byte tochar(int x)
        {
            return (byte)(x + 32);
        }

        public static int unchar(byte c)
        {
            return c - 32;
        }

        public static byte ctl(int c)
        {
            return (byte)(c ^ 64);
        }

        /// <summary>Type-1 check over count characters: the sum folded to six bits.</summary>
        public static unsafe byte check1(byte* p, int count)
        {
            int s = 0;
            for (int i = 0; i < count; i++)
                s += p[i];
            return tochar((s + ((s & 192) >> 6)) & 63);
        }

        /// <summary>
        /// This side's Send-Init data: MAXL, TIME, NPAD, PADC, EOL, QCTL, QBIN ('N': no 8th-bit
        /// prefixing), CHKT ('1'), REPT (' ': no repeat counts).
        /// </summary>
        public byte[] sendInit()
        {
            return new byte[] { tochar(MAXLEN), tochar(time), tochar(0), ctl(0), tochar(13), (byte)'#', (byte)'N', (byte)'1', (byte)' ' };
        }

        /// <summary>
        /// Takes the receiver's parameters from the data of its answer to Send-Init: the longest
        /// packet it takes, its timeout, padding and end-of-line character. Missing or blank fields
        /// keep the defaults.
        /// </summary>
        public void accept(byte[] init)
        {
            if (init.Length > 0 && init[0] != ' ')
                maxl = Math.Min(MAXLEN, unchar(init[0]));
            if (init.Length > 1 && init[1] != ' ')
                time = unchar(init[1]);
            if (init.Length > 2 && init[2] != ' ')
                npad = unchar(init[2]);
            if (init.Length > 3)
                padc = ctl(init[3]);
            if (init.Length > 4 && init[4] != ' ')
                eol = (byte)unchar(init[4]);
            if (maxl < 10)
                maxl = 80;
        }

        /// <summary>
        /// Encodes src[pos..end) into at most room characters (a prefixed pair is never split)
        /// and returns the position after the last byte taken.
        /// </summary>
        public int encode(byte[] src, int pos, int end, List<byte> dst, int room)
        {
            while (pos < end)
            {
                byte b = src[pos];
                int a7 = b & 0x7F;
                bool prefixed = a7 < 32 || a7 == 127 || a7 == qctl;
                if (dst.Count + (prefixed ? 2 : 1) > room)
                    break;
                if (prefixed)
                {
                    dst.Add(qctl);
                    dst.Add(a7 == qctl ? b : ctl(b));
                }
                else
                    dst.Add(b);
                pos++;
            }
            return pos;
        }

        /// <summary>The bytes a received DATA field stands for (control prefixes undone).</summary>
        public byte[] decode(byte[] field)
        {
            List<byte> result = new List<byte>();
            for (int i = 0; i < field.Length; i++)
            {
                byte b = field[i];
                if (b == qctl && i + 1 < field.Length)
                {
                    b = field[++i];
                    int a7 = b & 0x7F;
                    // '?' through '_' stand for DEL and the control characters; anything else
                    // (the prefix itself) stands for itself.
                    if (a7 >= 63 && a7 <= 95)
                        b = ctl(b);
                }
                result.Add(b);
            }
            return result.ToArray();
        }
    }
}
