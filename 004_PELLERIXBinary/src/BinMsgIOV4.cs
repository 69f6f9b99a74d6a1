/*
 * Builds and parses framed binary messages in one unmanaged buffer, laid out as a 6-byte header (a
 * short type at offset 0 and an int length at offset 2) followed by the values. When reading,
 * addReaderBuf finds the magic marker in incoming chunks, sizes the buffer from the header length
 * and appends later chunks until the message is complete. decryptData, reset and the get methods
 * then walk the values with currentPosition. When writing, initWriter reserves the header, the
 * write methods append and grow the buffer, and getBuffer stamps the length, optionally encrypts
 * the body and prepends the magic. Both modes share the buffer and the cursor.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace PELLERIX.Binary
{
    public unsafe partial class BinMsgIOV4 : IDisposable
    {
        /// <summary>
        /// Unmanaged copy of the 6-byte header plus the body; the magic marker is not kept here. It
        /// is null until a reader has framed a message or initWriter runs.
        /// </summary>
        private unsafe byte *buffer;
        /// <summary>
        /// Byte offset into buffer, counted from the start of the header. While framing it is the
        /// number of bytes received so far; while reading or writing it is the offset of the next
        /// value, which is 6 after reset or initWriter.
        /// </summary>
        private UInt32 currentPosition;
        /// <summary>
        /// Allocated size of buffer; the write methods compare against it before they grow the
        /// buffer.
        /// </summary>
        private UInt32 bufferLen;
        /// <summary>
        /// Number of valid bytes in the message, header included. Every bounded get checks against
        /// it; the writer leaves it at 6 until getBuffer sets it to currentPosition.
        /// </summary>
        private UInt32 messageLen;
        /// <summary>
        /// Marker that precedes each message on the wire; addReaderBuf scans for it and getBuffer
        /// can prepend it.
        /// </summary>
        private byte[] magic;
        /// <summary>
        /// When true, the header length field counts only the body, so 6 is added on read and
        /// subtracted on write.
        /// </summary>
        private bool messageLenOnlyFromData;
        /// <summary>
        /// Optional; when it is null, decryptData, getBuffer and setBuffer pass the body through
        /// unchanged.
        /// </summary>
        private ICryptor cryptor;
        /// <summary>
        /// Deep copy: copyObject duplicates the buffer and the magic, while the cryptor reference
        /// is shared.
        /// </summary>
        public unsafe BinMsgIOV4(BinMsgIOV4 msg)
        {
            this.buffer = null;
            this.currentPosition = 0;
            this.bufferLen = 0;
            this.messageLen = 0;
            this.copyObject(msg);
        }

        public unsafe BinMsgIOV4()
        {
            this.messageLenOnlyFromData = false;
            // The default marker is the eight bytes of this long constant in the platform's byte
            // order.
            this.magic = BitConverter.GetBytes(-1296755217705992193L);
            this.buffer = null;
            this.currentPosition = 0;
            this.bufferLen = 0;
            this.messageLen = 0;
            this.cryptor = null;

        }

        private unsafe void DestroyBuffer()
        {
            byte *old = buffer;
            if (old != null)
            {
                NativeMemory.Free((void *)old);
            }
            buffer = null;
        }

        /// <summary>
        /// Used by Dispose when disposing is false; it frees the buffer and clears the pointer.
        /// </summary>
        private unsafe void FinalizeBuffer()
        {
            byte *old = buffer;
            if (old != null)
            {
                NativeMemory.Free((void *)old);
            }
            buffer = null;
        }

        /// <summary>
        /// The getter returns the stored array itself, so a caller who edits it changes later scans
        /// and output.
        /// </summary>
        public byte[] Magic 
        {
            get
            {
                return this.magic;
            }
            set
            {
                this.magic = value;
            }
        }

        /// <summary>
        /// Must match the sender's setting, because it changes both how addReaderBuf sizes a
        /// message and what getBuffer stamps at offset 2.
        /// </summary>
        public bool MessageLenghtOnlyFromData
        {
            [return: MarshalAs(UnmanagedType.U1)] get
            {
                return this.messageLenOnlyFromData;
            }
            [param: MarshalAs(UnmanagedType.U1)] set
            {
                this.messageLenOnlyFromData = value;
            }
        }

        public ICryptor Cryptor
        {
            get
            {
                return this.cryptor;
            }
            set
            {
                this.cryptor = value;
            }
        }

        /// <summary>
        /// Frees any buffer and zeroes all counters, so the next addReaderBuf starts a fresh scan
        /// for the magic.
        /// </summary>
        public unsafe void initReader()
        {
            byte *old = buffer;
            if (old != null)
            {
                NativeMemory.Free((void *)old);
            }
            this.buffer = null;
            this.messageLen = 0;
            this.bufferLen = 0;
            this.currentPosition = 0;
        }


        /// <summary>
        /// Feeds one received chunk. A negative result is the number of bytes still missing, zero
        /// means the chunk ended exactly at the end of the message, and a positive result counts
        /// trailing bytes that belong to whatever follows. Example: with an 8-byte magic at offset
        /// 0, a 20-byte chunk and a header length of 10, the buffer receives 10 bytes and the
        /// result is 12 - 10 = 2. Bytes before the magic are dropped.
        /// </summary>
        public unsafe Int32 addReaderBuf(byte[] buf)
        {
            // Works on a native copy of the chunk, which is freed before returning.
            byte *data = (byte *) NativeMemory.Allocate((UInt32) buf.Length);
            for (int i = 0; i < buf.Length; i++)
                data[i] = buf[i];
            int len = buf.Length;
            int rest;
            byte *current = this.buffer;
            // No message is in progress, so this chunk must supply the magic and the header.
            if (current == null)
            {
                // A chunk shorter than 8 bytes is returned whole as unused, whatever the length of
                // the magic.
                if ((UInt32) len < 8)
                {
                    rest = len;
                }
                else
                {
                    int offset = 0;
                    bool found = false;
                    byte[] magicBytes = this.magic;
                    int magicLength = magicBytes.Length;
                    // Scans forward one byte at a time for the first full match of the magic. If
                    // there is no match, offset ends at len - magicLength, start becomes len, and
                    // the chunk is reported unused below.
                    if (0 < len - magicLength)
                    {
                        while (!found)
                        {
                            found = true;
                            for (int i = 0; i < magicLength; i++)
                            {
                                if (magicBytes[i] != data[i + offset])
                                {
                                    found = false;
                                    offset++;
                                    break;
                                }
                            }
                            if (offset >= len - this.magic.Length)
                                break;
                        }
                    }

                    // start is the offset of the header, just past the marker; available counts
                    // the bytes from the header to the end of the chunk.
                    int start = magicLength + offset;
                    int available = len - start;
                    // Fewer than 6 bytes cannot hold the header, so the whole chunk is handed
                    // back.
                    if ((UInt32) available < 6)
                    {
                        rest = len;
                    }
                    else
                    {
                        // Reads the int at header offset 2 in native byte order.
                        UInt32 length = (UInt32) (*(int *) (data + start + 2));

                        this.messageLen = length;
                        bool fromData = this.messageLenOnlyFromData;

                        // Rejects a total length below the header size, or a body length that
                        // would overflow when 6 is added. The buffer stays null and the bytes from
                        // the header on are reported unused.
                        if ((!fromData && (int) length < 6) || (fromData && length > int.MaxValue - 6))
                        {
                            rest = available;
                        }
                        else
                        {
                            // Turns a body-only length into the full message size; for example, 10
                            // becomes 16.
                            if (fromData)
                            {
                                this.messageLen = length + 6;
                            }
                            void *memory = NativeMemory.Allocate(this.messageLen);
                            this.buffer = (byte *) memory;
                            this.bufferLen = this.messageLen;
                            UInt32 size = this.messageLen;
                            // If the chunk holds more than this message, only messageLen bytes are
                            // copied and the message is marked complete. Otherwise everything
                            // available is copied and the rest is awaited.
                            if ((UInt32) available > size)
                            {
                                NativeMemory.Copy(memory, size, (void *) (data + start), size);
                                this.currentPosition = this.messageLen;
                            }
                            else
                            {
                                NativeMemory.Copy(memory, size, (void *) (data + start), (UInt32) available);
                                this.currentPosition = (UInt32) available;
                            }
                            // Example: with a 30-byte message and 12 available bytes,
                            // currentPosition becomes 12 and this returns -18.
                            rest = available - (int) this.messageLen;
                        }
                    }
                }
            }
            else
            {
                // Continuation chunk: the bytes are appended to the partly filled buffer.
                UInt32 position = this.currentPosition;
                UInt32 total = this.messageLen;
                if (position < total)
                {
                    // The chunk overruns the message, so only the missing bytes are copied and the
                    // surplus is returned. With position 12, total 30 and a 25-byte chunk, 18
                    // bytes are copied and 7 are returned.
                    if ((UInt32) ((int) position + len) > total)
                    {
                        UInt32 missing = total - position;
                        NativeMemory.Copy((void *) (current + (int) position), missing, (void *) data, missing);
                        this.currentPosition = this.messageLen;
                        rest = len - (int) missing;
                    }
                    else
                    {
                        // The whole chunk fits. The result is zero, or the negative count still
                        // missing; for example, position 12, len 10 and total 30 give -8.
                        NativeMemory.Copy((void *) (current + (int) position), total - position, (void *) data, (UInt32) len);
                        UInt32 newPosition = (UInt32) len + this.currentPosition;
                        this.currentPosition = newPosition;
                        rest = (Int32) (newPosition - this.messageLen);
                    }
                }
                else
                {
                    // The message is already complete, so none of this chunk is taken. Feed it
                    // again after initReader to start the next message.
                    rest = len;
                }
            }
            NativeMemory.Free((void *) data);
            return rest;
        }

        /// <summary>
        /// Same framing and return convention as the byte-array overload, but it reads straight
        /// from the caller's memory, which must hold len bytes.
        /// </summary>
        public unsafe Int32 addReaderBuf(byte* inBuf, int len)
        {
            byte *current = this.buffer;
            if (current == null)
            {
                if ((UInt32)len < 8)
                {
                    return len;
                }

                int offset = 0;
                bool found = false;
                byte[] magicBytes = this.magic;
                int magicLength = magicBytes.Length;
                if (0 < len - magicLength)
                {
                    while (!found)
                    {
                        found = true;
                        for (int i = 0; i < magicLength; i++)
                        {
                            if (magicBytes[i] != inBuf[i + offset])
                            {
                                found = false;
                                offset++;
                                break;
                            }
                        }
                        if (offset >= len - this.magic.Length)
                            break;
                    }
                }

                int start = magicLength + offset;
                int available = len - start;
                if ((UInt32) available < 6)
                {
                    return len;
                }
                UInt32 length = (UInt32) (*(int *) (inBuf + start + 2));
                this.messageLen = length;
                bool fromData = this.messageLenOnlyFromData;
                if ((!fromData && (int) length < 6) || (fromData && length > int.MaxValue - 6))
                {
                    return available;
                }
                if (fromData)
                {
                    this.messageLen = length + 6;
                }
                void *memory = NativeMemory.Allocate(this.messageLen);
                this.buffer = (byte *) memory;
                this.bufferLen = this.messageLen;
                UInt32 size = this.messageLen;
                if ((UInt32) available > size)
                {
                    NativeMemory.Copy(memory, size, (void *) (inBuf + start), size);
                    this.currentPosition = this.messageLen;
                }
                else
                {
                    NativeMemory.Copy(memory, size, (void *) (inBuf + start), (UInt32) available);
                    this.currentPosition = (UInt32) available;
                }
                return available - (int) this.messageLen;
            }
            UInt32 position = this.currentPosition;
            
            UInt32 total;
            if (position < (total = this.messageLen))
            {
                if ((UInt32) ((int) position + len) > total)
                {
                    total = total - position;
                    int missing = (int) total;
                    NativeMemory.Copy((void*) (current + (int) position), total, (void*) inBuf, (UInt32)missing);
                    this.currentPosition = messageLen;
                    return len - missing;
                }
                NativeMemory.Copy((void*) (current + (int) position), total - position, (void*) inBuf, (UInt32)len);
                total = (UInt32)len + currentPosition;
                this.currentPosition = total;
                return (Int32)(total - messageLen);
            }
            return len;
        }

        /// <summary>
        /// Feeds buf[start..start+len) through the byte-array overload. A slice out of range,
        /// including start equal to buf.Length, is not fed, and len is returned as if nothing was
        /// taken.
        /// </summary>
        public Int32 addReaderBuf(byte[] buf, int start, int len)
        {
            int i;
            int length;
            if ((length = buf.Length) >= start + len && start < length && start >= 0)
            {
                byte[] part = new byte[len];
                for (i = 0; i < len; i++)
                    part[i] = buf[i + start];
                return this.addReaderBuf(part);
            }
            return len;
        }

        /// <summary>
        /// Decrypts the body in place after framing and leaves the 6-byte header untouched. If the
        /// cryptor returns a different size, messageLen moves by the difference; for example, 22
        /// with a 16-byte body that decrypts to 12 bytes becomes 18.
        /// </summary>
        public unsafe void decryptData()
        {
            if (this.cryptor != null)
            {
                UInt32 length = this.messageLen;
                byte[] encrypted = new byte[(Int32)length - 6];
                for (UInt32 round = 0; round < this.messageLen - 6; round++)
                    encrypted[(int) round] = *(this.buffer + (int) round + 6);
                byte[] decrypted = this.cryptor.decrypt(encrypted, 0, encrypted.Length);
                if (decrypted.Length != encrypted.Length)
                    this.messageLen = (UInt32) (decrypted.Length - encrypted.Length) + this.messageLen;
                for (int i = 0; i < decrypted.Length; i++)
                    *(this.buffer + i + 6) = decrypted[i];
            }
        }
        /// <summary>
        /// Moves the cursor past the header to the first value. It is needed after framing or
        /// setBuffer, which leave the cursor at the end or at 0.
        /// </summary>
        public void reset()
        {
            this.currentPosition = 6;
        }

        /// <summary>
        /// True once the cursor reaches messageLen. Right after addReaderBuf completes a message
        /// this is already true, and it stays so until reset is called.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] public bool eof()
        {
            return this.currentPosition >= this.messageLen;
        }

        /// <summary>
        /// Reads offset 0 of the header whatever the cursor is; buffer must be non-null.
        /// </summary>
        public unsafe short getMessageType()
        {
            return *((short *) this.buffer);
        }

        /// <summary>
        /// Returns the header value as the sender wrote it, so with MessageLenghtOnlyFromData it is
        /// the body length rather than messageLen.
        /// </summary>
        public unsafe UInt32 getMessageLength()
        {
            return (UInt32)(*((int *) (this.buffer + 2)));
        }

        /// <summary>
        /// Each fixed-size getter reads at the cursor in native byte order and then advances. If
        /// the value would run past messageLen it returns zero and leaves the cursor where it is,
        /// so a zero can mean either a real value or missing data.
        /// </summary>
        public unsafe short getShortValue()
        {
            uint next;
            uint currentPosition = this.currentPosition;
            if ((next = currentPosition + 2) <= this.messageLen)
            {
                short result = *((short *) (this.buffer + (Int32)currentPosition));
                this.currentPosition = next;
                return result;
            }
            return 0;
        }

        public unsafe Int32 getIntValue()
        {
            uint next;
            uint currentPosition = this.currentPosition;
            if ((next = currentPosition + 4) <= this.messageLen)
            {
                int result = *((int *) (this.buffer + (Int32)currentPosition));
                this.currentPosition = next;
                return result;
            }
            return 0;
        }

        public unsafe float getFloatValue()
        {
            uint next;
            uint currentPosition = this.currentPosition;
            if ((next = currentPosition + 4) <= this.messageLen)
            {
                float result = *((float *) (this.buffer + (Int32)currentPosition));
                this.currentPosition = next;
                return result;
            }
            return 0;
        }

        public unsafe double getDoubleValue()
        {
            uint next;
            uint currentPosition = this.currentPosition;
            if ((next = currentPosition + 8) <= this.messageLen)
            {
                double result = *((double *) (this.buffer + (Int32)currentPosition));
                this.currentPosition = next;
                return result;
            }
            return 0d;
        }

        /// <summary>
        /// Strings are UTF-16 code units. With a prefix, the int holds the byte count, so a count
        /// of 10 yields 5 chars and -1 yields null. Without a prefix, every byte up to messageLen
        /// forms the string.
        /// </summary>
        public unsafe string getStringValue([MarshalAs(UnmanagedType.U1)] bool withLength)
        {
            int length;
            uint next;
            string result;
            if (withLength)
            {
                uint total;
                uint position = this.currentPosition;
                next = position + 4;
                total = this.messageLen;
                if (next <= total)
                {
                    length = *((int*)(this.buffer + (int)position));
                    // The prefix stays consumed even when the length below is rejected and an
                    // empty string is returned.
                    this.currentPosition = next;

                    if (length == -1)
                    {
                        return null;
                    }
                    if (length >= 0 && (uint)((int)next + length) <= total)
                    {
                        string result2 = "";
                        try
                        {
                            if (length > 0)
                            {
                                // An odd byte count leaves its last byte out of the string, but
                                // the cursor still advances by the full count.
                                result2 = new string((char*) (this.buffer + (Int32)this.currentPosition), 0, length / 2);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // If the conversion throws, the empty string is returned and the bytes are
                        // still skipped.
                        this.currentPosition = (UInt32)(this.currentPosition + (UInt32)length);
                        return result2;
                    }
                }
                return "";
            }
            result = "";
            // Counts the bytes left to the end of the message, so the cursor ends at messageLen.
            length = (int) (this.messageLen - this.currentPosition);
            try
            {
                if (length > 0)
                {
                    result = new string((char*) (this.buffer + (Int32)this.currentPosition), 0, length / 2);
                }
            }
            catch (Exception)
            {
            }
            this.currentPosition = (UInt32)(this.currentPosition + (UInt32)length);
                
            return result;
        }

        public string getStringValue()
        {
            return this.getStringValue(true);
        }

        /// <summary>
        /// Any nonzero byte reads as true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)] public unsafe bool getBoolValue()
        {
            
            uint next;
            uint currentPosition = this.currentPosition;
            if ((next = currentPosition + 1) <= this.messageLen)
            {
                bool result = *(this.buffer + (Int32)currentPosition) != 0;
                this.currentPosition = next;
                return result;
            }
            return false;
        }

        public unsafe sbyte getByteValue()
        {
            uint next;
            uint currentPosition = this.currentPosition;
            if ((next = currentPosition + 1) <= this.messageLen)
            {
                sbyte result = *((sbyte *) (this.buffer + (Int32)currentPosition));
                this.currentPosition = next;
                return result;
            }
            return 0;
        }

        /// <summary>
        /// Peeks at the next int without moving the cursor, for example to size a blob before
        /// calling getBlobValue.
        /// </summary>
        public unsafe int getBlobLength()
        {
            UInt32 currentPosition = this.currentPosition;
            if (currentPosition + 4 <= this.messageLen)
            {
                return *((int*) (this.buffer + (int)currentPosition));
            }
            return 0;
        }

        /// <summary>
        /// Returns a newly allocated native copy that the caller owns and must release with
        /// NativeMemory.Free. Null means the prefix or the stated length did not fit; a failed
        /// length check still leaves the prefix consumed.
        /// </summary>
        public unsafe byte* getBlobValue(
                [MarshalAs(UnmanagedType.U1)] bool withLength)
        {
            int length;
            if (withLength)
            {
                if (this.currentPosition + 4 > this.messageLen)
                {
                    return null;
                }
                length = getIntValue();
                if (length < 0 || (UInt32)length > this.messageLen - this.currentPosition)
                {
                    return null;
                }
                byte *blob = (byte*) NativeMemory.Allocate((UInt32)length);
                NativeMemory.Copy((void*) blob, (UInt32)length, (void*) (this.buffer + (int)this.currentPosition),
                    (UInt32)length);
                this.currentPosition = (UInt32) (this.currentPosition + (UInt32)length);
                return blob;

            }
            // Without a prefix, the blob is every byte from the cursor to messageLen.
            length = (Int32)(messageLen - currentPosition);

            byte *rest = (byte*) NativeMemory.Allocate((UInt32)length);
            NativeMemory.Copy((void*) rest, (UInt32)length,  (void*)(this.buffer + (int)currentPosition), (UInt32)length);

            currentPosition = (UInt32) (currentPosition + (UInt32) length);
            return rest;
        }

        public unsafe byte* getBlobValue()
        {
            return this.getBlobValue(true);
        }

        public unsafe Int64 getInt64Value()
        {
            uint next;
            uint currentPosition = this.currentPosition;
            if ((next = currentPosition + 8) <= this.messageLen)
            {
                long result = *((long*) (this.buffer + (Int32)currentPosition));
                this.currentPosition = next;
                return result;
            }
            return 0L;
        }

        /// <summary>
        /// Reads an int-prefixed nested message as written by writeBinMsgIOValue. The nested object
        /// gets its own copy of the bytes, the default magic and no cryptor, and its cursor starts
        /// at 0.
        /// </summary>
        public unsafe BinMsgIOV4 getBinMsgIOValue()
        {
            uint total;
            
            int length;
            BinMsgIOV4 message = new BinMsgIOV4();
            
            uint position;
            uint currentPosition = this.currentPosition;
            if ((position = currentPosition + 4) <= (total = this.messageLen))
            {
                length = *((int*) (this.buffer + (Int32)currentPosition));
                this.currentPosition = position;
            }
            else
            {
                length = 0;
            }
            // If the stated length is negative or runs past this message, the new message is
            // returned with a null buffer.
            if (length >= 0 && (uint)((int)(position = this.currentPosition) + length) <= total)
            {
                message.setBuffer(this.buffer + (int)position, length);
                this.currentPosition = this.currentPosition + (UInt32)length;
                return message;
            }
            return message;
        }

        /// <summary>
        /// Switches to writing with a 1024-byte buffer and the cursor at 6, which reserves the
        /// header for writeMessageType and getBuffer.
        /// </summary>
        public unsafe void initWriter()
        {
            byte* old = buffer;

            if (old != null)
            {
                NativeMemory.Free((void*)old);
            }
            currentPosition = 6;
            bufferLen = 1024;
            buffer = (byte*)NativeMemory.Allocate(1024);
            messageLen = 6;
        }

        /// <summary>
        /// Writes the type into header offset 0; it may be called at any point after initWriter.
        /// </summary>
        public unsafe void writeMessageType(short type)
        {
            *((short *) this.buffer) = type;
        }
        /// <summary>
        /// Each fixed-size writer grows the buffer by one doubling when the cursor is within the
        /// value's size of the end, and stores values in native byte order.
        /// </summary>
        public unsafe void writeShortValue(short val)
        {
            if (this.currentPosition >= this.bufferLen - 2)
            {
                this.increaseBufferSize();
            }
            *((short *) (this.buffer + (Int32)this.currentPosition)) = val;
            this.currentPosition = this.currentPosition + 2;
        }

        public unsafe void writeIntValue(int val)
        {
            if (this.currentPosition >= this.bufferLen - 4)
            {
                this.increaseBufferSize();
            }
            *((int *) (this.buffer + (Int32)this.currentPosition)) = val;
            this.currentPosition = this.currentPosition + 4;
        }

        public unsafe void writeFloatValue(float val)
        {
            if (this.currentPosition >= this.bufferLen - 4)
            {
                this.increaseBufferSize();
            }
            *((float *) (this.buffer + (Int32)this.currentPosition)) = val;
            this.currentPosition = this.currentPosition + 4;
        }

        public unsafe void writeDoubleValue(double val)
        {
            if (this.currentPosition >= this.bufferLen - 8)
            {
                this.increaseBufferSize();
            }
            *((double *) (this.buffer + (Int32)this.currentPosition)) = val;
            this.currentPosition = this.currentPosition + 8;
        }
        public void writeStringValue(string val)
        {
            this.writeStringValue(val, true);
        }

        /// <summary>
        /// Stores the string as UTF-16 code units, so a 3-char string writes the prefix 6 and then
        /// 6 bytes. A null string writes the prefix -1 and no bytes; the copy from a null pointer
        /// does nothing.
        /// </summary>
        public unsafe void writeStringValue(string val,
                [MarshalAs(UnmanagedType.U1)] bool withLength)
        {
            int len = val == null ? 0 : val.Length * 2;
            // Grows until both the prefix and the text fit, which can take several doublings for a
            // long string.
            while (this.currentPosition >= (long)this.bufferLen - 4 - len)
            {
                this.increaseBufferSize();
            }
            if (withLength)
            {
                this.writeIntValue(val == null ? -1 : len);
            }
            fixed (char* text = val)
            {
                NativeMemory.Copy((void*) (this.buffer + (Int32)this.currentPosition), (UInt32)len, (void*) text, (UInt32)len);
            }
            this.currentPosition = this.currentPosition + (UInt32)len;
        }

        public unsafe void writeBoolValue(
                [MarshalAs(UnmanagedType.U1)] bool val)
        {
            if (this.currentPosition >= this.bufferLen - 1)
            {
                this.increaseBufferSize();
            }
            *((sbyte *) (this.buffer + (Int32)this.currentPosition)) = val ? (sbyte)1 : (sbyte)0;
            this.currentPosition = this.currentPosition + 1;
        }

        public unsafe void writeByteValue(sbyte val)
        {
            if (this.currentPosition >= this.bufferLen - 1)
            {
                this.increaseBufferSize();
            }
            *((sbyte *) (this.buffer + (Int32)this.currentPosition)) = val;
            this.currentPosition = this.currentPosition + 1;
        }

        /// <summary>
        /// Copies len bytes from val, which remains the caller's. The loop doubles the buffer until
        /// the prefix and the data fit.
        /// </summary>
        public unsafe void writeBlobValue(byte* val, int len,
                [MarshalAs(UnmanagedType.U1)] bool withLength)
        {
            if (this.currentPosition >= (long)this.bufferLen - 4 - len)
            {
                do
                {
                    this.increaseBufferSize();
                } while (this.currentPosition >= (long)this.bufferLen - 4 - len);
            }
            if (withLength)
            {
                this.writeIntValue(len);
            }
            NativeMemory.Copy((void*) (this.buffer + (Int32)this.currentPosition), (UInt32)len,
                (void*) val, (UInt32)len);
            this.currentPosition = this.currentPosition + (UInt32)len;
        }

        public unsafe void writeBlobValue(byte* val, int len)
        {
            this.writeBlobValue(val, len, true);
        }

        public unsafe void writeInt64Value(long val)
        {
            if (this.currentPosition >= this.bufferLen - 8)
            {
                this.increaseBufferSize();
            }
            *((long*) (this.buffer + (Int32)this.currentPosition)) = val;
            this.currentPosition = this.currentPosition + 8;
        }

        /// <summary>
        /// Finalizes the nested writer val and appends it behind an int length prefix. val itself
        /// is changed: its header length and messageLen are set to its cursor, always counting the
        /// header whatever MessageLenghtOnlyFromData says. The nested bytes are neither encrypted
        /// nor preceded by magic.
        /// </summary>
        public unsafe void writeBinMsgIOValue(BinMsgIOV4 val)
        {
            uint length;
            byte *copy;
            uint size;
            long margin;
            uint currentPosition = val.currentPosition;
            *((int *) (val.buffer + 2)) = (Int32)currentPosition;
            val.messageLen = currentPosition;
            // A temporary copy is taken, written into this buffer after it has grown, and freed at
            // the end.
            copy = (byte*) NativeMemory.Allocate(val.messageLen);
            size = val.messageLen;
            NativeMemory.Copy((void*) copy, size, (void*) val.buffer, size);
            length = val.messageLen;
            margin = -4L - length;
            if (this.currentPosition >= this.bufferLen + margin)
            {
                do
                {
                    this.increaseBufferSize();
                } while (this.currentPosition >= this.bufferLen + margin);
            }
            this.writeIntValue((Int32)length);
            NativeMemory.Copy((void*) (this.buffer + (Int32)this.currentPosition), length, (void*) copy, length);
            this.currentPosition = this.currentPosition + length;
            NativeMemory.Free((void*) copy);
        }

        /// <summary>
        /// The overloads without a crypt argument pass false, so their body is never encrypted.
        /// </summary>
        public byte[] getBuffer(
                [MarshalAs(UnmanagedType.U1)] bool withMagic)
        {
            return this.getBuffer(withMagic, false);
        }

        public Int32 getBuffer(ref byte[] buffer,
                [MarshalAs(UnmanagedType.U1)] bool withMagic)
        {
            return this.getBuffer(ref buffer, withMagic, false);
        }

        public unsafe Int32 getBuffer(byte **buffer,
                [MarshalAs(UnmanagedType.U1)] bool withMagic)
        {
            return this.getBuffer(buffer, withMagic, false);
        }

        /// <summary>
        /// Copies the native result into a managed array and then frees the native block.
        /// </summary>
        public byte[] getBuffer(
                [MarshalAs(UnmanagedType.U1)] bool withMagic,
                [MarshalAs(UnmanagedType.U1)] bool crypt)
        {
            byte *data;
            Int32 length = this.getBuffer(&data, withMagic, crypt);
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++)
                result[i] = data[i];
            NativeMemory.Free((void*) data);
            return result;
        }

        public Int32 getBuffer(ref byte[] buffer,
                [MarshalAs(UnmanagedType.U1)] bool withMagic,
                [MarshalAs(UnmanagedType.U1)] bool crypt)
        {
            buffer = this.getBuffer(withMagic, crypt);
            return buffer.Length;
        }

        // The length at offset 2 counts the bytes as sent (after encryption), so that a reader
        // can frame the message before it decrypts it.
        public unsafe Int32 getBuffer(byte **buffer,
                [MarshalAs(UnmanagedType.U1)] bool withMagic,
                [MarshalAs(UnmanagedType.U1)] bool crypt)
        {
            // Freezes the message at the current cursor, so messageLen from here on equals the
            // written size. The native block stored in *buffer is owned by the caller.
            this.messageLen = this.currentPosition;
            byte[] body = new byte[(Int32)this.messageLen - 6];
            for (int i = 0; i < body.Length; i++)
                body[i] = *(this.buffer + 6 + i);
            // Encryption works on a copy of the body, so the internal buffer keeps the plaintext
            // body.
            if (crypt && this.cryptor != null)
                body = this.cryptor.encrypt(body, 0, body.Length);
            // Example: 10 value bytes give currentPosition 16 and a length of 16, and with
            // MessageLenghtOnlyFromData the header stores 10. With an 8-byte magic the call
            // returns 24.
            int length = body.Length + 6;
            *((int *) (this.buffer + 2)) = this.messageLenOnlyFromData ? length - 6 : length;
            int magicLength = withMagic ? this.magic.Length : 0;
            byte *result = (byte*) NativeMemory.Allocate((UInt32)(magicLength + length));
            *buffer = result;
            for (int i = 0; i < magicLength; i++)
                result[i] = this.magic[i];
            NativeMemory.Copy((void*) (result + magicLength), 6, (void*) this.buffer, 6);
            for (int i = 0; i < body.Length; i++)
                result[magicLength + 6 + i] = body[i];
            return magicLength + length;
        }

        /// <summary>
        /// Replaces the contents with a copy of one complete message that starts at its header,
        /// with no magic. The header is copied as it is; with isCrypted and a cryptor, the body is
        /// decrypted and messageLen is adjusted by any change in size. The cursor is left at 0, so
        /// reset is needed before reading values.
        /// </summary>
        public unsafe void setBuffer(byte[] buf,
                [MarshalAs(UnmanagedType.U1)] bool isCrypted)
        {
            this.initReader();
            this.messageLen = (UInt32) buf.Length;
            UInt32 size = (UInt32) buf.Length;
            this.bufferLen = size;
            this.buffer = (byte*) NativeMemory.Allocate(size);
            if (isCrypted && this.cryptor != null)
            {
                int i;
                for (i = 0;i < 6;i++)
                    *(this.buffer + i) = buf[i];
                UInt32 length = this.bufferLen;
                byte[] encrypted = new byte[(Int32) length - 6];
                UInt32 index;
                for (index = 0;index < this.bufferLen - 6;index++)
                    encrypted[(int) index] = buf[(Int32) index + 6];
                byte[] decrypted = this.cryptor.decrypt(encrypted, 0, encrypted.Length);
                if (decrypted.Length != encrypted.Length)
                {
                    this.messageLen = (UInt32) (decrypted.Length - encrypted.Length) + this.messageLen;
                }
                for (i = 0;i < decrypted.Length;i++)
                    *(this.buffer + 6 + i) = decrypted[i];
            }
            else
            {
                for (size = 0;size < this.bufferLen;size++)
                    *(this.buffer + (int) size) = buf[(int) size];
            }
        }

        public void setBuffer(byte[] buf)
        {
            this.setBuffer(buf, false);
        }

        /// <summary>
        /// Same as the byte-array overload, but it reads len bytes from native memory that stays
        /// the caller's.
        /// </summary>
        public unsafe void setBuffer(byte* buffer, int len,
                [MarshalAs(UnmanagedType.U1)] bool isCrypted)
        {
            this.initReader();
            this.messageLen = (UInt32) len;
            this.bufferLen = (UInt32) len;
            void* memory = NativeMemory.Allocate((UInt32) len);
            this.buffer = (byte*) memory;
            if (isCrypted && this.cryptor != null)
            {
                NativeMemory.Copy(memory, this.bufferLen, (void*) buffer, 6);
                byte[] encrypted = new byte[len - 6];
                int i;
                for (i = 0;i < len - 6;i++)
                    encrypted[i] = *(buffer + 6 + i);
                byte[] decrypted = this.cryptor.decrypt(encrypted, 0, encrypted.Length);
                if (decrypted.Length != encrypted.Length)
                {
                    this.messageLen = (UInt32) (decrypted.Length - encrypted.Length) + this.messageLen;
                }
                for (i = 0;i < decrypted.Length;i++)
                    *(this.buffer + 6 + i) = decrypted[i];
            }
            else
            {
                NativeMemory.Copy(memory, this.bufferLen, (void*) buffer, (UInt32) len);
            }
        }

        /// <summary>
        /// A plain copy without decryption; getBinMsgIOValue uses it for nested messages.
        /// </summary>
        public unsafe void setBuffer(byte* buffer, int len)
        {
            this.initReader();
            this.messageLen = (UInt32) len;
            this.bufferLen = (UInt32) len;
            void* memory = NativeMemory.Allocate((UInt32) len);
            this.buffer = (byte*) memory;
            NativeMemory.Copy(memory, this.bufferLen, (void*) buffer, (UInt32) len);
        }

        /// <summary>
        /// Frees the current buffer, then takes over the cursor, the lengths, the flag and a copy
        /// of the magic from io. The source allocation is copied in full (bufferLen bytes); a null
        /// source buffer leaves this one null.
        /// </summary>
        private unsafe void copyObject(BinMsgIOV4 io)
        {
            byte *old;
            UInt32 size;
            void* memory;
            old = buffer;
            if (old != null)
            {
                NativeMemory.Free((void*)old);
            }
            this.bufferLen = 0;
            this.currentPosition = io.currentPosition;
            this.messageLen = io.messageLen;
            this.buffer = null;
            this.messageLenOnlyFromData = io.messageLenOnlyFromData;
            byte[] magicCopy = new byte[io.magic.Length];
            this.magic = magicCopy;
            int i;
            for (i = 0;i < magicCopy.Length;i++)
                this.magic[i] = io.magic[i];
            if (io.buffer != null)
            {
                size = io.bufferLen;
                this.bufferLen = size;
                memory = NativeMemory.Allocate(size);
                this.buffer = (byte*)memory;
                NativeMemory.Copy(memory, size, (void*) io.buffer, size);
            }
            this.cryptor = io.cryptor;
        }

        /// <summary>
        /// Doubles the allocation, for example from 1024 to 2048, and copies the old bytes over.
        /// The old block is freed, so any pointer taken earlier into buffer is no longer valid.
        /// </summary>
        private unsafe void increaseBufferSize()
        {
            void* memory;
            byte *old;
            UInt32 newSize;
            UInt32 oldSize = this.bufferLen;
            newSize = oldSize * 2;
            this.bufferLen = newSize;
            old = buffer;
            memory = NativeMemory.Allocate(newSize);
            this.buffer = (byte*) memory;
            NativeMemory.Copy(memory, this.bufferLen, (void*) old, oldSize);
            NativeMemory.Free((void*)old);
        }

        /// <summary>
        /// Both branches free the buffer and set it to null, so a second call does nothing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                byte *old = buffer;
                if (old != null)
                {
                    NativeMemory.Free((void*)old);
                }
                buffer = null;
            }
            else
            {
                this.FinalizeBuffer();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
