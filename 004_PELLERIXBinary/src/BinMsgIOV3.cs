/*
 * Builds and parses length-framed binary messages held in one unmanaged buffer. The first six
 * bytes are a 2-byte type and a 4-byte length, and the fields after them are in native byte order.
 * To read, initReader clears state and addReaderBuf is fed incoming chunks until the message is
 * complete: it finds the magic marker in the first chunk, sizes the buffer from the header and
 * collects the rest. Then reset moves past the header so the get methods can consume fields in the
 * order they were written. To write, initWriter reserves the header, writeMessageType fills in the
 * type, and each write method appends at the cursor, doubling the buffer when it runs short.
 * Blocks come from Marshal.AllocHGlobal, and those returned by getBlobValue are left for the
 * caller to free.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PELLERIX.Binary
{
    public partial class BinMsgIOV3 : IDisposable
    {
        #region Variables Declaration

        /// <summary>
        /// The setter keeps the caller's array itself, so later changes to that array affect the
        /// marker search in addReaderBuf.
        /// </summary>
        public byte[] Magic
        {
            get { return magic; }
            set { magic = value; }
        }

        /// <summary>
        /// When true, the header length counts only the payload and addReaderBuf adds the 6 header
        /// bytes to it; when false, the header length already includes them.
        /// </summary>
        public bool MessageLenghtOnlyFromData
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return messageLenOnlyFromData; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { messageLenOnlyFromData = value; }
        }
        #endregion
        #region Constructors

        /// <summary>
        /// Fields are cleared before copyObject so that it finds no buffer to free; the copy ends
        /// up with its own buffer and its own magic array.
        /// </summary>
        public unsafe BinMsgIOV3(BinMsgIOV3 msg)
        {
            buffer = null;
            currentPosition = 0;
            bufferLen = 0;
            messageLen = 0;
            copyObject(msg);
        }

        /// <summary>
        /// Starts with no buffer, so addReaderBuf treats the next chunk it gets as the start of a
        /// message.
        /// </summary>
        public unsafe BinMsgIOV3()
        {
            messageLenOnlyFromData = false;
            // The default marker is the eight bytes of this constant in the machine's byte order.
            magic = BitConverter.GetBytes(-1296755217705992193L);
            buffer = null;
            currentPosition = 0;
            bufferLen = 0;
            messageLen = 0;
        }

        #endregion
        #region Miscellaneous Methods

        /// <summary>
        /// Frees any buffer and zeroes every counter, so the next addReaderBuf call starts a new
        /// message by searching for the marker again.
        /// </summary>
        public unsafe void initReader()
        {
            byte* ptr = buffer;
            if (ptr != null)
                delete(ptr);
            buffer = null;
            messageLen = 0;
            bufferLen = 0;
            currentPosition = 0;
        }

        /// <summary>
        /// Pins the array for the length of the call; the result means the same as the pointer
        /// overload's.
        /// </summary>
        public unsafe int addReaderBuf(byte[] buf)
        {
            fixed (byte* inBuf = buf)
            {
                return addReaderBuf(inBuf, buf.Length);
            }
        }

        /// <summary>
        /// The result tells how the chunk relates to the message. A positive value counts trailing
        /// bytes of inBuf past the end of the message, zero means the message has just completed
        /// exactly, and a negative value is the number of bytes still missing. A chunk that cannot
        /// start a message, or one that arrives after the message is complete, returns len, meaning
        /// none of it was used.
        /// </summary>
        public unsafe int addReaderBuf(byte* inBuf, int len)
        {
            if (buffer == null)
            {
                // A first chunk shorter than 8 bytes is ignored entirely.
                if (len < 8)
                    return len;

                int i = 0;
                bool found = false;
                int magicLen = magic.Length;

                // Slides the marker across the chunk one byte at a time, and bytes before the
                // marker are dropped. If the marker is never found, i stops at len - magicLen, so
                // after magicLen is added no data remains and the chunk is rejected below.
                if (len - magicLen > 0)
                {
                    while (!found)
                    {
                        found = true;
                        for (int j = 0; j < magic.Length; j++)
                        {
                            if (magic[j] != inBuf[j + i])
                            {
                                found = false;
                                i++;
                                break;
                            }
                        }
                        if (i >= len - magic.Length)
                            break;
                    }
                }

                // i now points at the header just after the marker; the marker itself is not
                // stored in the buffer.
                i += magicLen;
                int dataLen = len - i;
                if (dataLen < 6)
                    return len;

                int msgLen = *(int*)(inBuf + i + 2);
                messageLen = msgLen;
                // For example, with messageLenOnlyFromData true, a header length of 10 gives a
                // messageLen of 16. The upper bound keeps that +6 from overflowing. With the flag
                // false, the field must be at least 6 because it covers the header too.
                if ((messageLenOnlyFromData && (msgLen < 0 || msgLen > int.MaxValue - 6)) || (!messageLenOnlyFromData && msgLen < 6))
                    return len;
                if (messageLenOnlyFromData)
                    messageLen = msgLen + 6;

                // The buffer holds exactly one message, so bufferLen equals messageLen while
                // reading.
                void* newBuffer = new_((uint)messageLen);
                buffer = (byte*)newBuffer;
                bufferLen = messageLen;
                int copyLen = messageLen;
                // Copies at most one message from the chunk, and currentPosition records how many
                // message bytes have arrived. Example: a 30-byte chunk with the marker at offset 4
                // leaves a dataLen of 18; for a messageLen of 16 it copies 16 bytes and returns 2
                // leftover bytes.
                if (dataLen > copyLen)
                {
                    memcpy_s(newBuffer, (uint)copyLen, inBuf + i, (uint)copyLen);
                    currentPosition = messageLen;
                }
                else
                {
                    memcpy_s(newBuffer, (uint)copyLen, inBuf + i, (uint)dataLen);
                    currentPosition = dataLen;
                }
                return dataLen - messageLen;
            }

            // Later chunks are appended at currentPosition, which counts the bytes received so
            // far.
            int pos = currentPosition;
            int total = messageLen;

            if (pos < total)
            {
                // This chunk finishes the message, so only the missing part is copied and the rest
                // is reported. Example: with a messageLen of 20 and 17 bytes received, a 10-byte
                // chunk copies 3 and returns 7.
                if (pos + len > total)
                {
                    int rest = total - pos;

                    memcpy_s(buffer + pos, (uint)rest, inBuf, (uint)rest);
                    currentPosition = messageLen;
                    return len - rest;
                }

                // The whole chunk fits, and the result is zero or the negative count still
                // missing; for example, 12 of 20 bytes received plus a 5-byte chunk gives -3.
                memcpy_s(buffer + pos, (uint)(total - pos), inBuf, (uint)len);
                int newPos = len + currentPosition;
                currentPosition = newPos;
                return newPos - messageLen;
            }

            // The message is already complete, so nothing is taken from the chunk.
            return len;
        }

        /// <summary>
        /// Copies buf from start to start + len into a new array and passes it on; a range outside
        /// buf returns len, as if nothing were used.
        /// </summary>
        public int addReaderBuf(byte[] buf, int start, int len)
        {
            int bsize = buf.Length;
            if (bsize >= start + len && start < bsize && start >= 0)
            {
                byte[] temp = new byte[len];

                for (int i = 0; i < len; i++)
                    temp[i] = buf[i + start];
                return addReaderBuf(temp);
            }
            return len;
        }

        /// <summary>
        /// Position 6 is the first field after the 2-byte type and the 4-byte length; call this
        /// after a message is complete and before any get method.
        /// </summary>
        public void reset()
        {
            currentPosition = 6;
        }

        /// <summary>
        /// While reading, bufferLen equals messageLen, so a true result means every byte has been
        /// consumed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool eof()
        {
            return currentPosition >= bufferLen;
        }

        /// <summary>
        /// Both header accessors read straight from the buffer and need one to exist.
        /// </summary>
        public unsafe short getMessageType() => *(short*)buffer;

        public unsafe int getMessageLength() => *(int*)(buffer + 2);

        /// <summary>
        /// Each fixed-size getter works the same way. If the value would run past messageLen, it
        /// returns the default value and leaves the cursor where it was; otherwise it reads the
        /// value and moves the cursor forward by its size.
        /// </summary>
        public unsafe short getShortValue()
        {
            int pos = currentPosition;
            int cp = pos + 2;

            if (cp <= messageLen) {
                short result = *(short*)(buffer + pos);
                currentPosition = cp;
                return result;
            }

            return 0;
        }

        public unsafe int getIntValue()
        {
            int pos = currentPosition;
            int cp = pos + 4;

            if (cp <= messageLen) {
                int result = *(int*)(buffer + pos);
                currentPosition = cp;
                return result;
            }

            return 0;
        }

        public unsafe float getFloatValue()
        {
            int pos = currentPosition;
            int cp = pos + 4;

            if (cp <= messageLen) {
                float result = *(float*)(buffer + pos);
                currentPosition = cp;
                return result;
            }

            return 0;
        }

        public unsafe double getDoubleValue()
        {
            int pos = currentPosition;
            int cp = pos + 8;

            if (cp <= messageLen) {
                double result = *(double*)(buffer + pos);
                currentPosition = cp;
                return result;
            }

            return 0;
        }

        /// <summary>
        /// With withLength, expects a 4-byte byte count followed by UTF-16 text, as
        /// writeStringValue writes it; without it, takes the rest of the message as text.
        /// </summary>
        public unsafe string getStringValue([MarshalAs(UnmanagedType.U1)] bool withLength) {
            if (withLength) {
                int pos = currentPosition;
                int cp = pos + 4;
                int lens = messageLen;

                if (cp <= lens) {
                    int blobLength = *(int*)(buffer + pos);
                    currentPosition = cp;
                    // -1 is the count writeStringValue writes for a null string.
                    if (blobLength == -1)
                        return null;
                    // The count is in bytes, so a 10-byte field gives 5 characters; an odd count
                    // drops the last byte from the text but still skips over it. A count that does
                    // not fit returns "" with the cursor left just after the count.
                    if (blobLength >= 0 && blobLength <= lens - cp) {
                        string temp = "";

                        try {
                            if (blobLength > 0)
                                temp = new string((char*)(buffer + currentPosition), 0, blobLength / 2);
                        }
                        catch (Exception) {
                        }
                        currentPosition += blobLength;
                        return temp;
                    }
                }
                // Too few bytes remain for the count, so nothing is consumed.
                return "";
            }

            // Without a count, all messageLen - currentPosition remaining bytes are taken, leaving
            // the cursor at the end.
            string text = "";
            int length = messageLen - currentPosition;
            try {
                if (length > 0)
                    text = new string((char*)(buffer + currentPosition), 0, length / 2);
            }
            catch (Exception) {
            }
            currentPosition += length;
            return text;
        }

        public string getStringValue() => getStringValue(true);

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool getBoolValue()
        {
            int pos = currentPosition;
            int cp = pos + 1;

            if (cp <= messageLen)
            {
                bool result = (*(byte*)(buffer + pos)) != 0;
                currentPosition = cp;
                return result;
            }

            return false;
        }

        public unsafe sbyte getByteValue()
        {
            int pos = currentPosition;
            int cp = pos + 1;

            if (cp <= messageLen) {
                sbyte result = *(sbyte*)(buffer + pos);
                currentPosition = cp;
                return result;
            }

            return 0;
        }

        /// <summary>
        /// Peeks at the length prefix without moving the cursor, and returns 0 if fewer than 4
        /// bytes remain.
        /// </summary>
        public unsafe int getBlobLength()
        {
            int pos = currentPosition;

            if (pos + 4 <= messageLen)
                return *(int*)(buffer + pos);
            else
                return 0;
        }

        /// <summary>
        /// Returns a new unmanaged copy that the caller must release with Marshal.FreeHGlobal; this
        /// instance keeps no reference to it.
        /// </summary>
        public unsafe byte* getBlobValue([MarshalAs(UnmanagedType.U1)] bool withLength) {
            if (withLength) {
                if (currentPosition + 4 <= messageLen) {
                    int length = getIntValue();
                    // A length that does not fit returns null after the 4-byte prefix has already
                    // been consumed.
                    if (length < 0 || length > messageLen - currentPosition)
                        return null;
                    byte* temp = (byte*)new_((uint)length);

                    memcpy_s(temp, (uint)length, buffer + currentPosition, (uint)length);
                    currentPosition += length;
                    return temp;
                }
                return null;
            }

            int rest = messageLen - currentPosition;
            byte* data = (byte*)new_((uint)rest);
            memcpy_s(data, (uint)rest, buffer + currentPosition, (uint)rest);
            currentPosition += rest;
            return data;
        }

        public unsafe byte* getBlobValue() => getBlobValue(true);

        public unsafe long getInt64Value()
        {
            int pos = currentPosition;
            int cp = pos + 8;

            if (cp <= messageLen) {
                long result = *(long*)(buffer + pos);
                currentPosition = cp;
                return result;
            }

            return 0;
        }

        /// <summary>
        /// Reads a length-prefixed nested message into a new instance that holds its own copy of
        /// those bytes, with messageLen set to that length and the cursor at 0. If no prefix fits,
        /// the length is taken as zero, which gives an empty buffer. If the length exceeds the
        /// remaining bytes, the returned instance has no buffer.
        /// </summary>
        public unsafe BinMsgIOV3 getBinMsgIOValue() {
            int len;
            BinMsgIOV3 msg = new BinMsgIOV3();
            int pos = this.currentPosition;
            int cp = pos + 4;

            if (cp <= this.messageLen) {
                len = *(int*)(this.buffer + pos);
                this.currentPosition = cp;
            } else
                len = 0;
            pos = this.currentPosition;
            if (len >= 0 && len <= this.messageLen - pos) {
                msg.setBuffer(this.buffer + pos, len);
                this.currentPosition += len;
                return msg;
            } else
                return msg;
        }

        /// <summary>
        /// Frees any earlier buffer, starts with 1024 bytes and puts the cursor after the 6-byte
        /// header. messageLen stays at 6, because the write methods move only currentPosition.
        /// </summary>
        public unsafe void initWriter()
        {
            byte* ptr = buffer;

            if (ptr != null)
                delete(ptr);

            currentPosition = 6;
            bufferLen = 1024;
            buffer = (byte*)new_(1024U);
            messageLen = 6;
        }

        /// <summary>
        /// Fills the first two header bytes, so initWriter must have run for the buffer to exist.
        /// </summary>
        public unsafe void writeMessageType(short type) => *(short*)buffer = type;

        public unsafe void writeShortValue(short val)
        {
            // Grows once when 2 bytes or fewer remain, so a value that would end exactly at
            // capacity still causes a doubling. The same test is used for every fixed size: for
            // example, an int written at position 1020 of 1024 grows the buffer to 2048.
            if (currentPosition >= bufferLen - 2)
                increaseBufferSize();

            *(short*)(buffer + currentPosition) = val;
            currentPosition += 2;
        }

        public unsafe void writeIntValue(int val)
        {
            if (currentPosition >= bufferLen - 4)
                increaseBufferSize();

            *(int*)(buffer + currentPosition) = val;
            currentPosition += 4;
        }

        public unsafe void writeFloatValue(float val)
        {
            if (currentPosition >= bufferLen - 4)
                increaseBufferSize();

            *(float*)(buffer + currentPosition) = val;
            currentPosition += 4;
        }

        public unsafe void writeDoubleValue(double val)
        {
            if (currentPosition >= bufferLen - 8)
                increaseBufferSize();

            *(double*)(buffer + currentPosition) = val;
            currentPosition += 8;
        }

        public void writeStringValue(string val)
        {
            writeStringValue(val, true);
        }

        /// <summary>
        /// Writes the UTF-16 code units as raw bytes, 2 per char, optionally preceded by a 4-byte
        /// byte count; a null string is written as a count of -1 with no text.
        /// </summary>
        public unsafe void writeStringValue(string val, [MarshalAs(UnmanagedType.U1)] bool withLength)
        {
            int len = val == null ? 0 : val.Length * 2;
            // A string can be longer than one doubling adds, so this loops, and it always leaves
            // room for the 4-byte prefix, even when none is written.
            while (currentPosition >= bufferLen - 4 - len)
                increaseBufferSize();
            if (withLength)
                writeIntValue(val == null ? -1 : len);
            // For a null string the pinned pointer is null and zero bytes are copied.
            fixed (char* text = val)
                memcpy_s(buffer + currentPosition, (uint)len, text, (uint)len);
            currentPosition += len;
        }

        /// <summary>
        /// Stores a single byte, which getBoolValue reads back as true when it is nonzero.
        /// </summary>
        public unsafe void writeBoolValue([MarshalAs(UnmanagedType.U1)] bool val)
        {
            if (currentPosition >= bufferLen - 1)
                increaseBufferSize();

            *(bool*)(buffer + currentPosition) = val;
            currentPosition++;
        }

        public unsafe void writeByteValue(sbyte val)
        {
            if (currentPosition >= bufferLen - 1)
                increaseBufferSize();

            *(byte*)(buffer + currentPosition) = (byte)val;
            currentPosition++;
        }

        /// <summary>
        /// Copies len bytes from val, which stays owned by the caller; the loop leaves room for the
        /// optional prefix, as writeStringValue does.
        /// </summary>
        public unsafe void writeBlobValue(byte* val, int len, [MarshalAs(UnmanagedType.U1)] bool withLength)
        {
            while (currentPosition >= bufferLen - 4 - len)
                increaseBufferSize();
            if (withLength)
                writeIntValue(len);
            memcpy_s(buffer + currentPosition, (uint)len, val, (uint)len);
            currentPosition += len;
        }

        public unsafe void writeBlobValue(byte* val, int len) => writeBlobValue(val, len, true);

        public unsafe void writeInt64Value(long val)
        {
            if (currentPosition >= bufferLen - 8L)
                increaseBufferSize();

            *(long*)(buffer + currentPosition) = val;
            currentPosition += 8;
        }

        /// <summary>
        /// Replaces the content with a copy of buf as a complete message of buf.Length bytes; the
        /// cursor is left at 0, so reset is needed to skip a header.
        /// </summary>
        public unsafe void setBuffer(byte[] buf) {
            initReader();
            messageLen = buf.Length;
            bufferLen = buf.Length;
            buffer = (byte*)new_((uint)bufferLen);
            for (int k = 0; k < bufferLen; k++)
                buffer[k] = buf[k];
        }

        /// <summary>
        /// The parameter hides the field, hence this.buffer; the source may point into another
        /// instance's buffer, as it does when called from getBinMsgIOValue.
        /// </summary>
        public unsafe void setBuffer(byte* buffer, int len)
        {
            initReader();
            messageLen = len;
            bufferLen = len;
            void* newBuffer = new_((uint)len);
            this.buffer = (byte*)newBuffer;
            memcpy_s(newBuffer, (uint)bufferLen, buffer, (uint)len);
        }

        /// <summary>
        /// Frees this buffer, then copies the cursor, the lengths, the flag, the marker bytes and
        /// the source buffer at its full capacity, so both objects can be released separately.
        /// </summary>
        private unsafe void copyObject(BinMsgIOV3 io)
        {
            byte* ptr = buffer;

            if (ptr != null)
                delete(ptr);

            bufferLen = 0;
            currentPosition = io.currentPosition;
            messageLen = io.messageLen;
            buffer = null;
            messageLenOnlyFromData = io.messageLenOnlyFromData;
            magic = new byte[io.magic.Length];

            for (int i = 0; i < magic.Length; i++)
                magic[i] = io.magic[i];

            if (io.buffer != null)
            {
                int newBufferLen = io.bufferLen;
                bufferLen = newBufferLen;
                void* newBuffer = new_((uint)newBufferLen);
                buffer = (byte*)newBuffer;
                int theBufferLen = bufferLen;
                memcpy_s(newBuffer, (uint)theBufferLen, io.buffer, (uint)theBufferLen);
            }
        }

        /// <summary>
        /// Doubles the capacity and copies the old bytes over before freeing the old block;
        /// doubling needs a nonzero capacity, such as the 1024 that initWriter sets.
        /// </summary>
        private unsafe void increaseBufferSize()
        {
            int oldBufferLen = bufferLen;
            int diff = oldBufferLen;
            int newBufferLen = oldBufferLen * 2;
            bufferLen = newBufferLen;
            byte* oldBuffer = buffer;
            void* oldMe = new_((uint)newBufferLen);
            buffer = (byte*)oldMe;
            memcpy_s(oldMe, (uint)bufferLen, oldBuffer, (uint)diff);
            delete(oldBuffer);
        }

        private unsafe void releaseBuffer()
        {
            byte* ptr = buffer;

            if (ptr != null)
                delete(ptr);

            buffer = null;
        }

        /// <summary>
        /// Every unmanaged block here, including those handed to callers, comes from AllocHGlobal
        /// and is released with FreeHGlobal.
        /// </summary>
        private static unsafe void* new_(uint size)
        {
            return (void*)Marshal.AllocHGlobal((IntPtr)(long)size);
        }

        private static unsafe void delete(void* ptr)
        {
            Marshal.FreeHGlobal((IntPtr)ptr);
        }

        /// <summary>
        /// A byte-by-byte copy with a destination limit: if count is larger than destSize, the
        /// destination is filled with zeros instead. For example, copying 10 bytes into a 6-byte
        /// slot leaves 6 zero bytes.
        /// </summary>
        private static unsafe void memcpy_s(void* dest, uint destSize, void* src, uint count)
        {
            byte* d = (byte*)dest;
            byte* s = (byte*)src;

            if (count > destSize)
            {
                for (uint i = 0; i < destSize; i++)
                    d[i] = 0;
                return;
            }

            for (uint i = 0; i < count; i++)
                d[i] = s[i];
        }

        /// <summary>
        /// Both branches free the buffer and clear the pointer, so a second call finds null and
        /// frees nothing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing) {
                byte* ptr = buffer;
                if (ptr != null)
                    delete(ptr);
                buffer = null;
            } else {
                releaseBuffer();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Unmanaged storage owned by this instance: the 2-byte type is at offset 0, the 4-byte
        /// length at offset 2, and fields start at offset 6.
        /// </summary>
        private unsafe byte* buffer;

        /// <summary>
        /// The read or write cursor; while a message is arriving, it is the count of bytes stored
        /// so far.
        /// </summary>
        private int currentPosition;

        /// <summary>
        /// The allocated size of buffer, equal to messageLen when reading.
        /// </summary>
        private int bufferLen;

        /// <summary>
        /// The total message size including the 6-byte header; the get methods never read past it.
        /// </summary>
        private int messageLen;

        /// <summary>
        /// The byte sequence that marks the start of a message in the first chunk received.
        /// </summary>
        private byte[] magic;

        private bool messageLenOnlyFromData;   
    }
}
