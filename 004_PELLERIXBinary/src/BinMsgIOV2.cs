/*
 * Reads and writes a binary message held in unmanaged memory, laid out as a 6-byte header (2-byte
 * type at offset 0, 4-byte total length at offset 2) followed by fields packed back to back in
 * native byte order. To read, a caller runs initReader, feeds received bytes to addReaderBuf until
 * the message is complete, calls reset and then pulls fields in order with the get methods. To
 * write, a caller runs initWriter, appends fields with the write methods, and takes a copy out
 * with getBuffer, which stamps the length and can prefix the 8-byte marker. Both paths share
 * currentPosition as a read cursor or write end, while messageLen bounds every read.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PELLERIX.Binary
{
    /// <summary>
    /// Each instance owns its buffer, and every copy it hands out (getBlobValue, getBuffer) is a
    /// new AllocHGlobal block that the caller must free.
    /// </summary>
    public unsafe class BinMsgIOV2 :IDisposable
    {
        /// <summary>
        /// Written before a message by getBuffer when withMagic is set, and searched for by
        /// addReaderBuf; it is compared as one native-order 8-byte value.
        /// </summary>
        private const long MessageMagic = -1296755217705992193L;

        /// <summary>
        /// Null until a reader has seen a valid header, setBuffer has run, or initWriter has
        /// allocated.
        /// </summary>
        private byte* buffer;
        /// <summary>
        /// In writer mode this is the end of written data and becomes the message length; while a
        /// reader is filling, it counts bytes received; after reset it is the read offset.
        /// </summary>
        private int currentPosition;
        /// <summary>
        /// Allocated size of buffer; only write methods grow it.
        /// </summary>
        private int bufferLen;
        /// <summary>
        /// Total length including header; no getter reads past it.
        /// </summary>
        private int messageLen;

        /// <summary>
        /// Makes a deep copy, cursor included, so the two instances can be disposed independently.
        /// </summary>
        public BinMsgIOV2(BinMsgIOV2 msg)
        {
            if (!Common.Initialized)
            {
                throw new Exception("NOT INITIALIZED!");
            }
            buffer = null;
            currentPosition = 0;
            bufferLen = 0;
            messageLen = 0;
            copyObject(msg);
        }

        public BinMsgIOV2()
        {
            if (!Common.Initialized)
            {
                throw new Exception("NOT INITIALIZED!");
            }
            buffer = null;
            currentPosition = 0;
            bufferLen = 0;
            messageLen = 0;
        }

        /// <summary>
        /// Memory from AllocHGlobal is not zeroed, and failure throws OutOfMemoryException.
        /// </summary>
        private static byte* allocate(int size)
        {
            return (byte*)Marshal.AllocHGlobal(size);
        }

        private static void release(void* memory)
        {
            Marshal.FreeHGlobal((IntPtr)memory);
        }

        /// <summary>
        /// Copies byte by byte and clamps count to destinationSize, so asking for 10 bytes into a
        /// 6-byte destination copies 6.
        /// </summary>
        private static void copyMemory(byte* destination, int destinationSize, byte* source, int count)
        {
            if (count > destinationSize)
            {
                count = destinationSize;
            }
            for (int i = 0; i < count; i++)
            {
                destination[i] = source[i];
            }
        }

        /// <summary>
        /// Setting the field to null means a second call releases nothing.
        /// </summary>
        private void freeBuffer()
        {
            if (buffer != null)
            {
                release(buffer);
            }
            buffer = null;
        }

        /// <summary>
        /// Must run before a new message is fed in, because addReaderBuf scans for the marker only
        /// while buffer is null.
        /// </summary>
        public void initReader()
        {
            freeBuffer();
            messageLen = 0;
            bufferLen = 0;
            currentPosition = 0;
        }

        /// <summary>
        /// Stages the managed bytes in a temporary unmanaged block, delegates, and frees the block;
        /// the return value is passed through unchanged.
        /// </summary>
        public int addReaderBuf(byte[] buf)
        {
            byte* copy = allocate(buf.Length);
            for (int i = 0; i < buf.Length; i++)
            {
                copy[i] = buf[i];
            }
            int remaining = addReaderBuf(copy, buf.Length);
            release(copy);
            return remaining;
        }

        /// <summary>
        /// A negative result is how many more bytes the message needs; zero means it ended exactly
        /// at the end of inBuf; a positive result is how many trailing bytes of inBuf were not
        /// consumed. For example, 30 bytes with the marker at 0 and a length of 20 store 20 bytes
        /// and return 2.
        /// </summary>
        public int addReaderBuf(byte* inBuf, int len)
        {
            if (buffer == null)
            {
                // The unsigned cast also treats a negative len as too short.
                if ((uint)len < 8u)
                {
                    return len;
                }
                int start = 0;
                int limit = len - 8;
                // The limit keeps each 8-byte read inside inBuf; if no marker is found, start
                // stops at limit, available becomes 0 and the call returns len with nothing
                // stored.
                while (start < limit && *(long*)(inBuf + start) != MessageMagic)
                {
                    start++;
                }
                start += 8;
                int available = len - start;
                // The 6-byte header must follow the marker so the length field can be read.
                if ((uint)available < 6u)
                {
                    return len;
                }
                messageLen = *(int*)(inBuf + start + 2);
                // A length under 6 cannot hold the header; nothing is allocated, so the next call
                // scans again.
                if (messageLen < 6)
                {
                    return len;
                }
                buffer = allocate(messageLen);
                bufferLen = messageLen;
                // Only the message itself is kept; any bytes beyond it are reported through the
                // return value.
                if (available > messageLen)
                {
                    copyMemory(buffer, messageLen, inBuf + start, messageLen);
                    currentPosition = messageLen;
                }
                else
                {
                    copyMemory(buffer, messageLen, inBuf + start, available);
                    currentPosition = available;
                }
                return available - messageLen;
            }

            if (currentPosition < messageLen)
            {
                // Example: messageLen 20, currentPosition 12, len 15 copies 8 bytes, completes the
                // message and returns 7.
                if (currentPosition + len > messageLen)
                {
                    int part = messageLen - currentPosition;
                    copyMemory(buffer + currentPosition, part, inBuf, part);
                    currentPosition = messageLen;
                    return len - part;
                }
                // Example: currentPosition 12 and len 5 leave the cursor at 17 and return -3.
                copyMemory(buffer + currentPosition, messageLen - currentPosition, inBuf, len);
                currentPosition += len;
                return currentPosition - messageLen;
            }
            // The message is already complete, so none of inBuf is consumed.
            return len;
        }

        /// <summary>
        /// Skips the header so reading starts at the first field; addReaderBuf and setBuffer leave
        /// the cursor at the end or at 0.
        /// </summary>
        public void reset()
        {
            currentPosition = 6;
        }

        /// <summary>
        /// In reader mode bufferLen equals messageLen, because addReaderBuf and setBuffer set both
        /// to the same value.
        /// </summary>
        public bool eof()
        {
            return currentPosition >= bufferLen;
        }

        /// <summary>
        /// Reads the header directly, whatever the cursor is, so buffer must be non-null.
        /// </summary>
        public short getMessageType()
        {
            return *(short*)buffer;
        }

        /// <summary>
        /// In writer mode this field is filled in only once getBuffer has stamped it.
        /// </summary>
        public int getMessageLength()
        {
            return *(int*)(buffer + 2);
        }

        /// <summary>
        /// Every typed getter follows this pattern: if the value fits before messageLen it is read
        /// and the cursor advances; otherwise the default is returned and the cursor stays put, so
        /// a truncated message reads as zeros.
        /// </summary>
        public short getShortValue()
        {
            int next = currentPosition + 2;
            if (next <= messageLen)
            {
                short value = *(short*)(buffer + currentPosition);
                currentPosition = next;
                return value;
            }
            return 0;
        }

        public int getIntValue()
        {
            int next = currentPosition + 4;
            if (next <= messageLen)
            {
                int value = *(int*)(buffer + currentPosition);
                currentPosition = next;
                return value;
            }
            return 0;
        }

        public float getFloatValue()
        {
            int next = currentPosition + 4;
            if (next <= messageLen)
            {
                float value = *(float*)(buffer + currentPosition);
                currentPosition = next;
                return value;
            }
            return 0f;
        }

        public double getDoubleValue()
        {
            int next = currentPosition + 8;
            if (next <= messageLen)
            {
                double value = *(double*)(buffer + currentPosition);
                currentPosition = next;
                return value;
            }
            return 0d;
        }

        /// <summary>
        /// The prefix is a byte count of UTF-16 code units, so a length of 6 gives 3 characters. A
        /// bad length has already advanced the cursor past the prefix and returns "", which is also
        /// how the writer's -1 for null reads back.
        /// </summary>
        public string getStringValue()
        {
            int next = currentPosition + 2;
            if (next <= messageLen)
            {
                short length = *(short*)(buffer + currentPosition);
                currentPosition = next;
                if (length >= 0 && length + next <= messageLen)
                {
                    string value = "";
                    // Any exception while building the string yields "", and the cursor still
                    // moves past the payload.
                    try
                    {
                        if (length > 0)
                        {
                            value = new string((char*)(buffer + currentPosition), 0, length / 2);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    currentPosition += length;
                    return value;
                }
            }
            return "";
        }

        public bool getBoolValue()
        {
            int next = currentPosition + 1;
            if (next <= messageLen)
            {
                // Any nonzero byte reads as true.
                bool value = *(buffer + currentPosition) != 0;
                currentPosition = next;
                return value;
            }
            return false;
        }

        public sbyte getByteValue()
        {
            int next = currentPosition + 1;
            if (next <= messageLen)
            {
                sbyte value = *(sbyte*)(buffer + currentPosition);
                currentPosition = next;
                return value;
            }
            return 0;
        }

        /// <summary>
        /// Only peeks at the prefix; the cursor does not move.
        /// </summary>
        public short getBlobLength()
        {
            if (currentPosition + 2 <= messageLen)
            {
                return *(short*)(buffer + currentPosition);
            }
            return 0;
        }

        /// <summary>
        /// Unlike getStringValue, an invalid length returns null without moving the cursor. The
        /// returned block comes from AllocHGlobal and belongs to the caller.
        /// </summary>
        public byte* getBlobValue()
        {
            int next = currentPosition + 2;
            if (next <= messageLen)
            {
                int length = *(short*)(buffer + currentPosition);
                if (length < 0 || next + length > messageLen)
                {
                    return null;
                }
                currentPosition = next;
                byte* blob = allocate(length);
                copyMemory(blob, length, buffer + currentPosition, length);
                currentPosition += length;
                return blob;
            }
            return null;
        }

        public long getInt64Value()
        {
            int next = currentPosition + 8;
            if (next <= messageLen)
            {
                long value = *(long*)(buffer + currentPosition);
                currentPosition = next;
                return value;
            }
            return 0L;
        }

        /// <summary>
        /// The result has its cursor at 0, so the caller must call reset before reading its fields.
        /// On an invalid length the result has a null buffer, even though the prefix has been
        /// skipped.
        /// </summary>
        public BinMsgIOV2 getBinMsgIOValue()
        {
            BinMsgIOV2 result = new BinMsgIOV2();
            int length = getBlobLength();
            if (currentPosition + 2 <= messageLen)
            {
                currentPosition += 2;
            }
            if (length >= 0 && currentPosition + length <= messageLen)
            {
                result.setBuffer(buffer + currentPosition, length);
                currentPosition += length;
            }
            return result;
        }

        /// <summary>
        /// The cursor and messageLen start at 6 to reserve the header; the type is set by
        /// writeMessageType and the length by getBuffer.
        /// </summary>
        public void initWriter()
        {
            if (buffer != null)
            {
                release(buffer);
            }
            currentPosition = 6;
            bufferLen = 1024;
            buffer = allocate(1024);
            messageLen = 6;
        }

        /// <summary>
        /// Writes at offset 0 whatever the cursor is, so it can run at any point after initWriter.
        /// </summary>
        public void writeMessageType(short type)
        {
            *(short*)buffer = type;
        }

        /// <summary>
        /// One doubling is enough for any fixed-size value. For example, with a cursor of 1022 and
        /// a capacity of 1024, 1022 &gt;= 1022 grows the buffer to 2048.
        /// </summary>
        public void writeShortValue(short val)
        {
            if (currentPosition >= bufferLen - 2)
            {
                increaseBufferSize();
            }
            *(short*)(buffer + currentPosition) = val;
            currentPosition += 2;
        }

        public void writeIntValue(int val)
        {
            if (currentPosition >= bufferLen - 4)
            {
                increaseBufferSize();
            }
            *(int*)(buffer + currentPosition) = val;
            currentPosition += 4;
        }

        public void writeFloatValue(float val)
        {
            if (currentPosition >= bufferLen - 4)
            {
                increaseBufferSize();
            }
            *(float*)(buffer + currentPosition) = val;
            currentPosition += 4;
        }

        public void writeDoubleValue(double val)
        {
            if (currentPosition >= bufferLen - 8)
            {
                increaseBufferSize();
            }
            *(double*)(buffer + currentPosition) = val;
            currentPosition += 8;
        }

        public void writeStringValue(string val)
        {
            // The prefix is the byte count, or -1 for null with no payload. The loop doubles until
            // the text fits: 3000 characters (6000 bytes) at cursor 6 grow the buffer from 1024 to
            // 2048, 4096 and then 8192. The checked cast throws for more than 16383 characters.
            int len = val == null ? -1 : val.Length * 2;
            while (currentPosition >= bufferLen - 2 - len)
            {
                increaseBufferSize();
            }
            writeShortValue(checked((short)len));
            if (len > 0)
            {
                fixed (char* text = val)
                {
                    // Pinning gives a stable pointer to the string's UTF-16 code units, which are
                    // copied raw.
                    copyMemory(buffer + currentPosition, len, (byte*)text, len);
                }
                currentPosition += len;
            }
        }

        public void writeBoolValue(bool val)
        {
            if (currentPosition >= bufferLen - 1)
            {
                increaseBufferSize();
            }
            *(bool*)(buffer + currentPosition) = val;
            currentPosition += 1;
        }

        public void writeByteValue(sbyte val)
        {
            if (currentPosition >= bufferLen - 1)
            {
                increaseBufferSize();
            }
            *(buffer + currentPosition) = (byte)val;
            currentPosition += 1;
        }

        /// <summary>
        /// A len above short.MaxValue throws OverflowException in the checked cast.
        /// </summary>
        public void writeBlobValue(byte* val, int len)
        {
            while (currentPosition >= bufferLen - 2 - len)
            {
                increaseBufferSize();
            }
            writeShortValue(checked((short)len));
            copyMemory(buffer + currentPosition, len, val, len);
            currentPosition += len;
        }

        public void writeInt64Value(long val)
        {
            if (currentPosition >= bufferLen - 8)
            {
                increaseBufferSize();
            }
            *(long*)(buffer + currentPosition) = val;
            currentPosition += 8;
        }

        /// <summary>
        /// Stamps the nested writer's length into its own header, so val is changed. Its whole
        /// content, header included, is then embedded as a blob.
        /// </summary>
        public void writeBinMsgIOValue(BinMsgIOV2 val)
        {
            val.messageLen = val.currentPosition;
            *(int*)(val.buffer + 2) = val.currentPosition;
            int length = val.messageLen;
            byte* copy = allocate(length);
            copyMemory(copy, length, val.buffer, length);
            writeBlobValue(copy, length);
            release(copy);
        }

        /// <summary>
        /// The header length is stamped before copying. The new block goes to the caller, who frees
        /// it; a 40-byte message with the marker returns 48.
        /// </summary>
        public int getBuffer(byte** buffer, bool withMagic)
        {
            messageLen = currentPosition;
            *(int*)(this.buffer + 2) = currentPosition;
            if (withMagic)
            {
                byte* result = allocate(messageLen + 8);
                *buffer = result;
                *(long*)result = MessageMagic;
                copyMemory(result + 8, messageLen, this.buffer, messageLen);
                return messageLen + 8;
            }
            byte* plain = allocate(messageLen);
            *buffer = plain;
            copyMemory(plain, messageLen, this.buffer, messageLen);
            return messageLen;
        }

        /// <summary>
        /// Treats the bytes as one complete message without a marker; the cursor is left at 0, so
        /// reset is needed before reading.
        /// </summary>
        public void setBuffer(byte[] buf)
        {
            initReader();
            messageLen = buf.Length;
            bufferLen = buf.Length;
            buffer = allocate(bufferLen);
            for (int i = 0; i < bufferLen; i++)
            {
                buffer[i] = buf[i];
            }
        }

        /// <summary>
        /// The parameter hides the field, so this.buffer is the owned copy.
        /// </summary>
        public void setBuffer(byte* buffer, int len)
        {
            initReader();
            messageLen = len;
            bufferLen = len;
            this.buffer = allocate(len);
            copyMemory(this.buffer, bufferLen, buffer, len);
        }

        /// <summary>
        /// Copies the whole allocated capacity, not just messageLen bytes.
        /// </summary>
        private void copyObject(BinMsgIOV2 io)
        {
            if (buffer != null)
            {
                release(buffer);
            }
            bufferLen = 0;
            currentPosition = io.currentPosition;
            messageLen = io.messageLen;
            buffer = null;
            if (io.buffer != null)
            {
                bufferLen = io.bufferLen;
                buffer = allocate(bufferLen);
                copyMemory(buffer, bufferLen, io.buffer, bufferLen);
            }
        }

        /// <summary>
        /// Doubling relies on the non-zero capacity set by initWriter.
        /// </summary>
        private void increaseBufferSize()
        {
            int oldLength = bufferLen;
            bufferLen = oldLength * 2;
            byte* oldBuffer = buffer;
            buffer = allocate(bufferLen);
            copyMemory(buffer, bufferLen, oldBuffer, oldLength);
            release(oldBuffer);
        }

        #region IDisposable Support
        /// <summary>
        /// Both branches release the buffer and set it to null, so a repeated Dispose frees nothing
        /// more.
        /// </summary>
        [HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                unsafe
                {
                    if (buffer != null)
                    {
                        release(buffer);
                    }
                    buffer = null;
                }
            }
            else
            {
                freeBuffer();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
