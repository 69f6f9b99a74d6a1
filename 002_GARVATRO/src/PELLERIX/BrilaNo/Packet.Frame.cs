using System;
using System.Collections.Generic;

namespace PELLERIX.BrilaNo
{
    /// <summary>
    /// One Kermit packet with the parameters of its transfer: Data holds the whole frame as sent
    /// or received (MARK through CHECK, and for a sent packet the padding before and the
    /// end-of-line character after it), Payload the bytes the DATA field stands for.
    /// </summary>
    public partial class Packet
    {
        private int seq;
        private char type;
        private int next;

        /// <summary>
        /// Builds a packet of the given type carrying as much of src[pos..end) as fits; Next is
        /// the position after the last byte taken.
        /// </summary>
        public unsafe Packet(Kermit parameters, int seq, char type, byte[] src, int pos, int end) : base(parameters)
        {
            this.seq = seq & 63;
            this.type = type;
            List<byte> field = new List<byte>();
            // LEN counts SEQ, TYPE, DATA and CHECK, and may not exceed the receiver's MAXL. The
            // Send-Init fields go literally, unprefixed.
            if (type == 'S')
            {
                field.AddRange(src[pos..end]);
                next = end;
            }
            else
            {
                next = encode(src, pos, end, field, maxl - 3);
            }
            payload = new byte[next - pos];
            Array.Copy(src, pos, payload, 0, next - pos);

            List<byte> frame = new List<byte>();
            for (int i = 0; i < npad; i++)
                frame.Add(padc);
            int start = frame.Count;
            frame.Add(MARK);
            frame.Add(tochar(field.Count + 3));
            frame.Add(tochar(this.seq));
            frame.Add((byte)type);
            frame.AddRange(field);
            byte[] f = frame.ToArray();
            fixed (byte* p = f)
            {
                frame.Add(check1(p + start + 1, f.Length - start - 1));
            }
            frame.Add(eol);
            data = frame.ToArray();
        }

        public Packet(Kermit parameters, int seq, char type, byte[] src) : this(parameters, seq, type, src, 0, src.Length)
        {
        }

        private Packet(Kermit parameters) : base(parameters)
        {
        }

        /// <summary>
        /// Reads the frame at p (MARK first, LEN giving its length). A frame whose check does not
        /// match gives null.
        /// </summary>
        public static unsafe Packet read(Kermit parameters, byte* p)
        {
            if (p == null || p[0] != MARK)
                return null;
            int len = unchar(p[1]);
            if (len < 3 || len > MAXLEN)
                return null;
            if (check1(p + 1, len) != p[len + 1])
                return null;
            Packet packet = new Packet(parameters);
            packet.data = new byte[len + 2];
            for (int i = 0; i < len + 2; i++)
                packet.data[i] = p[i];
            packet.seq = unchar(p[2]);
            packet.type = (char)p[3];
            byte[] field = new byte[len - 3];
            Array.Copy(packet.data, 4, field, 0, len - 3);
            packet.payload = packet.decode(field);
            return packet;
        }

        public int Seq
        {
            get { return seq; }
        }

        public char Type
        {
            get { return type; }
        }

        public int Next
        {
            get { return next; }
        }
    }
}
