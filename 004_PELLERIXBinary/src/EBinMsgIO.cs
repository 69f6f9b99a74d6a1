/*
 * Reads and writes a compact binary message in an unmanaged buffer with a 4-byte header: a short
 * type at offset 0 and a short length at offset 2. initWriter reserves the header, and the write
 * methods append shorts, floats, bytes and ASCII strings with a short byte-count prefix, doubling
 * the buffer as needed. After reset moves the cursor to 4, the get methods read the same layout
 * back in the same order. There is no magic marker and no encryption.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PELLERIX.Binary
{
    public unsafe partial class EBinMsgIO : IDisposable
    {
        /// <summary>
        /// Header plus values; currentPosition and bufferLen are byte offsets into it.
        /// </summary>
        private unsafe byte *buffer;
        private int currentPosition;
        private int bufferLen;
        private Int16 messageLen;

        public unsafe EBinMsgIO(EBinMsgIO msg)
        {
            this.buffer = null;
            this.currentPosition = 0;
            this.bufferLen = 0;
            this.messageLen = 0;
            this.copyObject(msg);
        }

        public unsafe EBinMsgIO()
        {
            this.buffer = null;
            this.currentPosition = 0;
            this.bufferLen = 0;
            this.messageLen = 0;
        }

        private unsafe void DestroyBuffer()
        {
            byte *buffer = this.buffer;

            if (buffer != null)
            {
                NativeMemory.Free((void*) buffer);
            }
            this.buffer = null;
        }

        public unsafe void initReader()
        {
            byte *buffer = this.buffer;
            if (buffer != null)
            {
                NativeMemory.Free((void*) buffer);
            }
            this.buffer = null;
            this.messageLen = 0;
            this.bufferLen = 0;
            this.currentPosition = 0;
        }

        /// <summary>
        /// Skips the 4-byte header to reach the first value.
        /// </summary>
        public void reset()
        {
            this.currentPosition = 4;
        }

        /// <summary>
        /// Compares against the allocated size bufferLen, not against messageLen.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool eof()
        {
            return this.currentPosition >= this.bufferLen;
        }

        public unsafe short getMessageType()
        {
            return *((short*) this.buffer);
        }

        public unsafe short getMessageLength()
        {
            return *((short*) (this.buffer + 2));
        }

        /// <summary>
        /// The numeric getters read at the cursor and advance without any limit check, so the
        /// caller must read exactly the fields that were written, in order.
        /// </summary>
        public unsafe short getShortValue()
        {
            int currentPosition = this.currentPosition;
            short result = *((short*) (this.buffer + currentPosition));
            this.currentPosition = currentPosition + 2;
            return result;
        }

        public unsafe float getFloatValue()
        {
            int currentPosition = this.currentPosition;
            float result = *((float*) (this.buffer + currentPosition));
            this.currentPosition = currentPosition + 4;
            return result;
        }

        /// <summary>
        /// Reads a short byte count and then that many ASCII bytes. The count is consumed even when
        /// it is negative or runs past bufferLen; in that case an empty string is returned.
        /// </summary>
        public unsafe string getStringValue()
        {
            int currentPosition = this.currentPosition;
            short length = *((short*) (this.buffer + currentPosition));
            this.currentPosition = currentPosition + 2;
            if (length < 0 || this.currentPosition + length > this.bufferLen)
                return "";
            string result = new string((sbyte*) (this.buffer + this.currentPosition), 0, length, Encoding.ASCII);
            this.currentPosition = length + this.currentPosition;
            return result;
        }

        public unsafe byte getByteValue()
        {
            int currentPosition = this.currentPosition;
            byte result = *(this.buffer + currentPosition);
            this.currentPosition = currentPosition + 1;
            return result;
        }

        /// <summary>
        /// Starts a 64-byte buffer with the cursor just after the 4-byte header.
        /// </summary>
        public unsafe void initWriter()
        {
            byte* buffer = this.buffer;
            if (buffer != null)
            {
                NativeMemory.Free((void*) buffer);
            }
            this.currentPosition = 4;
            this.bufferLen = 64;
            this.buffer = (byte*) NativeMemory.Allocate(64);
            this.messageLen = 4;
        }

        public unsafe void writeMessageType(short type)
        {
            *((short*) this.buffer) = type;
        }

        /// <summary>
        /// Each writer grows the buffer by one doubling when no more than the value's size remains,
        /// and stores values in native byte order.
        /// </summary>
        public unsafe void writeShortValue(short val)
        {
            if (this.currentPosition >= (this.bufferLen - 2))
            {
                this.increaseBufferSize();
            }
            *((short*) (this.buffer + this.currentPosition)) = val;
            this.currentPosition += 2;
        }

        public unsafe void writeFloatValue(float val)
        {
            if (this.currentPosition >= (this.bufferLen - 4))
            {
                this.increaseBufferSize();
            }
            *((float*) (this.buffer + this.currentPosition)) = val;
            this.currentPosition += 4;
        }

        /// <summary>
        /// Encodes with ASCII, and a null string throws from GetBytes. The loop makes room for both
        /// the prefix and the text, so writeShortValue does not grow the buffer again. The checked
        /// cast throws OverflowException above 32767 bytes.
        /// </summary>
        public unsafe void writeStringValue(string val)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(val);
            if (this.currentPosition >= (this.bufferLen - (bytes.Length + 2)))
            {
                do
                {
                    this.increaseBufferSize();
                }
                while (this.currentPosition >= (this.bufferLen - (bytes.Length + 2)));
            }
            this.writeShortValue(checked((short)bytes.Length));
            for (int i = 0; i < bytes.Length; i++)
            {
                *(this.buffer + currentPosition + i) = bytes[i];
            }
            this.currentPosition = bytes.Length + this.currentPosition;
        }
        public unsafe void writeByteValue(byte val)
        {
            if (this.currentPosition >= (this.bufferLen - 1))
            {
                this.increaseBufferSize();
            }
            *(this.buffer + this.currentPosition) = val;
            this.currentPosition++;
        }

        /// <summary>
        /// Deep copy of the buffer; the cursor and the lengths are taken over as they are.
        /// </summary>
        private unsafe void copyObject(EBinMsgIO io)
        {
            this.DestroyBuffer();
            this.bufferLen = 0;
            this.currentPosition = io.currentPosition;
            this.messageLen = io.messageLen;
            if (io.buffer != null)
            {
                this.bufferLen = io.bufferLen;
                this.buffer = (byte*) NativeMemory.Allocate((UInt32) this.bufferLen);
                NativeMemory.Copy((void*) this.buffer, (UInt32) this.bufferLen, (void*) io.buffer, (UInt32) this.bufferLen);
            }
        }

        /// <summary>
        /// Doubles the allocation, for example from 64 to 128, copies the old bytes over and frees
        /// the old block.
        /// </summary>
        private unsafe void increaseBufferSize()
        {
            int oldLength = this.bufferLen;
            this.bufferLen = oldLength * 2;
            byte* old = this.buffer;
            this.buffer = (byte*) NativeMemory.Allocate((UInt32) this.bufferLen);
            NativeMemory.Copy((void*) this.buffer, (UInt32) this.bufferLen, (void*) old, (UInt32) oldLength);
            NativeMemory.Free((void*) old);
        }

        /// <summary>
        /// Only the disposing path frees the buffer.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                byte* buffer = this.buffer;
                if (buffer != null)
                {
                    NativeMemory.Free((void*) buffer);
                }
                this.buffer = null;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
