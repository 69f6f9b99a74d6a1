/*
 * Builds and parses length-prefixed binary messages held in one unmanaged buffer, where the first
 * two shorts are the message type and the total message length and the payload starts at offset 4.
 * Writing starts with initWriter, appends values in native byte order while doubling the buffer as
 * needed, and ends with getBuffer, which stamps the length and returns a fresh unmanaged copy,
 * optionally preceded by an 8-byte tag. Reading either assembles a message from stream chunks
 * through addReaderBuf, which looks for that tag and then the length, or takes a whole message
 * through setBuffer. After that, reset moves to the payload and the get methods consume values in
 * the order they were written. Both modes share currentPosition, bufferLen and messageLen, and
 * initReader and initWriter reset them when an object switches between modes.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PELLERIX.Binary
{
	public class BinMsgIO : IDisposable
	{
		/// <summary>
		/// Eight-byte marker that getBuffer writes in front of a message and addReaderBuf scans
		/// for, compared as one native long.
		/// </summary>
		private const long MagicTag = -1296755217705992193L;

		/// <summary>
		/// Shared by all instances; when true, every write appends its value to traceString.
		/// </summary>
		private static bool traceOutput = false;

		/// <summary>
		/// Deep-copies another object's buffer and positions; like the default constructor, it
		/// throws unless Common.Initialize has succeeded.
		/// </summary>
		public unsafe BinMsgIO(BinMsgIO msg)
		{
			if (!Common.Initialized)
				throw new Exception("NOT INITIALIZED!");
			buffer = null;
			this.currentPosition = 0;
			this.bufferLen = 0;
			this.messageLen = 0;
			copyObject(msg);
		}

		public unsafe BinMsgIO()
		{
			if (!Common.Initialized)
				throw new Exception("NOT INITIALIZED!");
			this.buffer = null;
			this.currentPosition = 0;
			this.bufferLen = 0;
			this.messageLen = 0;
			this.traceString = "";
		}

		/// <summary>
		/// Frees the unmanaged buffer and nulls the pointer, so a second call does nothing.
		/// </summary>
		private unsafe void freeBuffer()
		{
			byte* ptr = buffer;
			if (null != ptr)
				Marshal.FreeHGlobal(new IntPtr(ptr));
			buffer = null;
		}

		/// <summary>
		/// Byte-by-byte copy that does nothing when count is zero, negative or larger than
		/// destSize, so callers get no copy rather than a partial one when the sizes disagree.
		/// </summary>
		private static unsafe void copyMemory(byte* dest, int destSize, byte* source, int count)
		{
			if (count <= 0 || count > destSize)
				return;
			for (int i = 0; i < count; i++)
				dest[i] = source[i];
		}

		/// <summary>
		/// Drops any held message, so the next addReaderBuf call searches for a new tag.
		/// </summary>
		public unsafe void initReader()
		{
			byte* ptr = buffer;
			if (null != ptr)
				Marshal.FreeHGlobal(new IntPtr(ptr));
			buffer = null;

			this.messageLen = 0;
			this.bufferLen = 0;
			this.currentPosition = 0;
		}

		/// <summary>
		/// Feeds one received chunk into the reader by copying the array into a temporary unmanaged
		/// block, running the same steps as the pointer overload and freeing the block before
		/// returning. A negative result is the number of bytes still missing, zero means the
		/// message is exactly complete, and a positive result is how many trailing bytes of the
		/// chunk were not used. That is the whole chunk when no tag or no valid length was found.
		/// </summary>
		public unsafe int addReaderBuf(byte[] buf)
		{
			byte* pBuf = (byte*)Marshal.AllocHGlobal(new IntPtr(buf.Length)).ToPointer();
			for (int i = 0; i < buf.Length; i++)
				pBuf[i] = buf[i];

			int bufLen = buf.Length;
			int returnValue = 0;
			byte* dataPointer = buffer;
			// find magic tag
			if (null == dataPointer)
			{
				// Fewer than 8 bytes cannot hold the tag, so the chunk is reported as unused.
				if ((uint)bufLen < 8u)
					returnValue = bufLen;
				else
				{
					// find magic
					int magicPos = 0;
					int magicPosMax = bufLen - 8;
					// The scan stops one short of len-8; if the tag is not seen, magicPos ends at
					// len-8, so after skipping 8 bytes nothing remains and the chunk is reported
					// as unused.
					if (0 < magicPosMax)
						while (*(long*)(pBuf + magicPos) != MagicTag)
						{
							magicPos++;
							if (magicPos >= magicPosMax)
								break;
						}

					magicPos += 8;
					int lenAfterMagic = bufLen - magicPos;
					if ((uint)lenAfterMagic < 4u)
						returnValue = bufLen;
					else
					{
						// The length field sits 2 bytes past the type, right after the tag, and
						// counts the whole message including its 4-byte header.
						short sLen = *(short*)(pBuf + magicPos + 2);
						// messageLen is stored even when the length is rejected below, but buffer
						// stays null, so the next chunk is scanned afresh.
						messageLen = sLen;
						if (sLen < 4)
							returnValue = bufLen;
						else
						{
							byte* p = (byte*)Marshal.AllocHGlobal(new IntPtr(sLen)).ToPointer();
							buffer = p;
							bufferLen = messageLen;
							short messageLen2 = messageLen;
							// Example: 100 bytes with the tag at 0 and length 50 leave 92 bytes
							// after the tag, so 50 are copied and the result is 100-8-50 = 42
							// unused trailing bytes; with length 120, all 92 are copied and the
							// result is -28.
							if (lenAfterMagic > messageLen2)
							{
								copyMemory(p, messageLen2, pBuf + magicPos, messageLen2);
								currentPosition = messageLen;
							}
							else
							{
								copyMemory(p, messageLen2, pBuf + magicPos, lenAfterMagic);
								currentPosition = lenAfterMagic;
							}
							returnValue = bufLen - magicPos - messageLen;
						}
					}
				}
			}
			else
			{
				// A message is already started, so the chunk is appended at currentPosition and
				// never past messageLen.
				short messageLen2 = messageLen;
				int cpos = currentPosition;
				if (cpos < messageLen2)
				{
					// Example: at position 92 of 120, a 40-byte chunk copies 28 bytes and returns
					// 12, while a 20-byte chunk is copied whole and returns 112-120 = -8.
					if (cpos + bufLen > messageLen2)
					{
						// 拷贝那些剩余的
						int rlen = messageLen2 - cpos;
						copyMemory(dataPointer + cpos, messageLen2 - cpos, pBuf, rlen);
						currentPosition = messageLen;
						returnValue = bufLen - rlen;
					}
					else
					{
						copyMemory(dataPointer + cpos, messageLen2 - cpos, pBuf, bufLen);
						int newCpos = bufLen + currentPosition;
						currentPosition = newCpos;
						returnValue = newCpos - messageLen;
					}
				}
				else
				{
					// The held message is already complete, so nothing in the chunk is used;
					// initReader must be called before another message can be collected.
					returnValue = bufLen;
				}
			}
			Marshal.FreeHGlobal(new IntPtr(pBuf));
			return returnValue;
		}

		/// <summary>
		/// Pointer overload with the same steps and return values as the array version, reading
		/// straight from inBuf without a temporary copy.
		/// </summary>
		public unsafe int addReaderBuf(byte* inBuf, int len)
		{
			byte* dataPointer = buffer;
			// find magic tag
			if (null == dataPointer) {
				if ((uint)len < 8u)
					return len;
				
				// find magic
				int magicPos = 0;
				int magicPosMax = len - 8;
				if (0 < magicPosMax)
					while (*(long*)(inBuf + magicPos) != MagicTag)
					{
						magicPos++;
						if (magicPos >= magicPosMax)
							break;
					}

				magicPos += 8;
				int lenAfterMagic = len - magicPos;
				if ((uint)lenAfterMagic < 4u)
					return len;

				short sLen = *(short*)(inBuf + magicPos + 2);
				messageLen = sLen;
				if (sLen < 4)
					return len;

				byte* p = (byte*)Marshal.AllocHGlobal(new IntPtr(sLen)).ToPointer();
				buffer = p;
				bufferLen = messageLen;
				short messageLen2 = messageLen;
				if (lenAfterMagic > messageLen2)
				{
					copyMemory(p, messageLen2, inBuf + magicPos, messageLen2);
					currentPosition = messageLen;
				}
				else
				{
					copyMemory(p, messageLen2, inBuf + magicPos, lenAfterMagic);
					currentPosition = lenAfterMagic;
				}
				return len - magicPos - messageLen;
			}
			else
			{
				short messageLen2 = messageLen;
				int cpos = currentPosition;
				if (cpos < messageLen2)
				{
					if (cpos + len > messageLen2)
					{
						// 拷贝那些剩余的
						int rlen = messageLen2 - cpos;
						copyMemory(dataPointer + cpos, messageLen2 - cpos, inBuf, rlen);
						currentPosition = messageLen;
						return len - rlen;
					}
					else
					{
						copyMemory(dataPointer + cpos, messageLen2 - cpos, inBuf, len);
						int newCpos = len + currentPosition;
						currentPosition = newCpos;
						return newCpos - messageLen;
					}
				}
				else
				{
					return len;
				}
			}
		}

		/// <summary>
		/// Once a message has been collected or written, currentPosition sits at its end; this
		/// moves it to the first payload byte past the type and length header.
		/// </summary>
		public void reset()
		{
			this.currentPosition = 4;
		}

		// finished?
		public bool eof()
		{
			// Compares with bufferLen, which equals messageLen for a received message but is the
			// allocated capacity for a writer.
			return currentPosition >= bufferLen;
		}

		public unsafe short getMessageType()
		{
			// Reads the header directly with no bounds check, so a buffer must be present.
			return *(short*)buffer;
		}

		public unsafe short getMessageLength()
		{
			return *(short*)(buffer + 2);
		}

		public unsafe short getShortValue()
		{
			int currentPosition = this.currentPosition;
			int nextPos = currentPosition + 2;
			// Each fixed-size getter reads in native byte order only when the whole value fits
			// inside messageLen; otherwise it returns zero (or false) and leaves currentPosition
			// unchanged.
			if (nextPos <= messageLen)
			{
				short returnValue = *(short*)(buffer + currentPosition);
				this.currentPosition = nextPos;
				return returnValue;
			}
			else
				return 0;
		}

		public unsafe int getIntValue()
		{
			int currentPosition = this.currentPosition;
			int nextPos = currentPosition + 4;
			if (nextPos <= messageLen)
			{
				int returnValue = *(int*)(buffer + currentPosition);
				this.currentPosition = nextPos;
				return returnValue;
			}
			else
				return 0;
		}

		public unsafe float getFloatValue()
		{
			int currentPosition = this.currentPosition;
			int nextPos = currentPosition + 4;
			if (nextPos <= messageLen)
			{
				float returnValue = *(float*)(buffer + currentPosition);
				this.currentPosition = nextPos;
				return returnValue;
			}
			else
				return 0;
		}

		public unsafe double getDoubleValue()
		{
			int currentPosition = this.currentPosition;
			int nextPos = currentPosition + 8;
			if (nextPos <= messageLen)
			{
				double returnValue = *(double*)(buffer + currentPosition);
				this.currentPosition = nextPos;
				return returnValue;
			}
			else
				return 0;
		}

		public unsafe string getStringValue()
		{
			int clen;
			int ctp = currentPosition;
			clen = ctp + 2;
			short messageLen2 = messageLen;
			// Strings are a 2-byte byte count followed by UTF-16 code units, so a count of 6
			// yields 3 characters and advances 8 bytes in all. If the count is negative or runs
			// past messageLen, the 2 prefix bytes stay consumed and an empty string is returned.
			if (clen <= messageLen2)
			{
				short sLen = *(short*)(buffer + ctp);
				currentPosition = clen;

				if (sLen >= 0 && sLen + clen <= messageLen2)
				{
					string returnValue = "";
					try
					{
						if (sLen > 0)
							returnValue = new string((char*)(buffer + currentPosition), 0, sLen / 2);
					}
					catch (Exception)
					{ 
					}
					// Skips the full byte count, even an odd one whose last byte belongs to no
					// character.
					currentPosition = sLen + currentPosition;
					return returnValue;
				}
			}
			return "";
		}

		public unsafe bool getBoolValue()
		{
			int currentPosition = this.currentPosition;
			int nextPos = currentPosition + 1;
			if (nextPos <= messageLen)
			{
				bool returnValue = *(buffer + currentPosition) != 0;
				this.currentPosition = nextPos;
				return returnValue;
			}
			else
				return false;
		}

		public unsafe sbyte getByteValue()
		{
			int currentPosition = this.currentPosition;
			int nextPos = currentPosition + 1;
			if (nextPos <= messageLen)
			{
				sbyte returnValue = *(sbyte*)(buffer + currentPosition);
				this.currentPosition = nextPos;
				return returnValue;
			}
			else
				return 0;
		}

		/// <summary>
		/// Peeks at the next blob's length prefix without moving currentPosition, so getBlobValue
		/// can follow.
		/// </summary>
		public unsafe short getBlobLength()
		{
			int currentPosition = this.currentPosition;
			if (currentPosition + 2 <= messageLen)
			{
				return *(short*)(buffer + currentPosition);
			}
			return 0;
		}

		/// <summary>
		/// Returns a new unmanaged copy of the blob, which the caller owns and must release with
		/// Marshal.FreeHGlobal; on a bad prefix it returns null and consumes nothing.
		/// </summary>
		public unsafe byte* getBlobValue()
		{
			int strPos = currentPosition;
			int contentPos = strPos + 2;
			short messageLen2 = messageLen;
			if (contentPos <= messageLen2)
			{
				short strLen;
				if (contentPos <= messageLen2)
					strLen = *(short*)(buffer + strPos);
				else
					strLen = 0;
				int blobLen = strLen;
				if (blobLen < 0 || contentPos + blobLen > messageLen2)
					return null;
				currentPosition = contentPos;
				byte* returnValue = (byte*)Marshal.AllocHGlobal(new IntPtr(blobLen)).ToPointer();
				copyMemory(returnValue, blobLen, buffer + currentPosition, blobLen);
				currentPosition = currentPosition + blobLen;

				return returnValue;
			}
			else
				return null;
		}

		public unsafe long getInt64Value()
		{
			int currentPosition = this.currentPosition;
			int nextPos = currentPosition + 8;
			if (nextPos <= messageLen)
			{
				long returnValue = *(long*)(buffer + currentPosition);
				this.currentPosition = nextPos;
				return returnValue;
			}
			else
				return 0L;
		}

		/// <summary>
		/// Reads an embedded message stored as a 2-byte length prefix plus body and copies the body
		/// into a new object through setBuffer; that object starts at position 0, so reset is
		/// needed before reading its payload. When the length is out of range, an object with no
		/// bytes is returned, and a prefix that could be read stays consumed.
		/// </summary>
		public unsafe BinMsgIO getBinMsgIOValue()
		{
			BinMsgIO returnValue = new BinMsgIO();
			int strPos = currentPosition;
			int contentPos = strPos + 2;
			short messageLen2 = messageLen;
			short strLen;
			if (contentPos <= messageLen2)
			{
				short sLen = *(short*)(buffer + strPos);
				currentPosition = contentPos;
				strLen = sLen;
			}
			else
				strLen = 0;
			int cpos2 = currentPosition;
			if (strLen >= 0 && cpos2 + strLen <= messageLen2)
			{
				returnValue.setBuffer(buffer + cpos2, strLen);
				currentPosition = currentPosition + strLen;

				return returnValue;
			}
			else
				return returnValue;
		}

		/// <summary>
		/// Discards any held data and starts a 1024-byte message with position and length just past
		/// the 4-byte header; write methods assume the buffer this allocates.
		/// </summary>
		public unsafe void initWriter()
		{
			byte* ptr = this.buffer;
			if (null != ptr)
				Marshal.FreeHGlobal(new IntPtr(ptr));
			this.currentPosition = 4;
			this.bufferLen = 1024;
			buffer = (byte*)Marshal.AllocHGlobal(new IntPtr(1024)).ToPointer();
			this.messageLen = 4;
			this.traceString = "";
		}

		/// <summary>
		/// Writes offset 0 without growing; with tracing on, it restarts traceString from the type,
		/// so it must be called first to keep earlier traced values.
		/// </summary>
		public unsafe void writeMessageType(short type)
		{
			*(short*)buffer = type;

			if (traceOutput)
				this.traceString = type.ToString();
		}

		public unsafe void writeShortValue(short val)
		{
			// Grows whenever the value would end at or past the capacity, one step earlier than
			// strictly needed: at capacity 1024 and position 1022, a short triggers doubling to
			// 2048. After initWriter the capacity is at least 1024, so one doubling suffices for
			// values up to 8 bytes.
			if (this.currentPosition >= this.bufferLen - 2)
				increaseBufferSize();
			*(short*)(buffer + this.currentPosition) = val;
			this.currentPosition += 2;

			if (traceOutput)
				this.traceString = this.traceString + "|" + val.ToString();
		}

		public unsafe void writeIntValue(int val)
		{
			if (this.currentPosition >= this.bufferLen - 4)
				increaseBufferSize();
			*(int*)(buffer + this.currentPosition) = val;
			this.currentPosition += 4;

			if (traceOutput)
				this.traceString = this.traceString + "|" + val.ToString();
		}

		public unsafe void writeFloatValue(float val)
		{
			if (this.currentPosition >= this.bufferLen - 4)
				increaseBufferSize();
			*(float*)(buffer + this.currentPosition) = val;
			this.currentPosition += 4;

			if (traceOutput)
				this.traceString = this.traceString + "|" + val.ToString("F2");
		}

		public unsafe void writeDoubleValue(double val)
		{
			if (this.currentPosition >= this.bufferLen - 8)
				increaseBufferSize();
			*(double*)(buffer + this.currentPosition) = val;
			this.currentPosition += 8;

			if (traceOutput)
				this.traceString = this.traceString + "|" + val.ToString("F3");
		}

		public unsafe void writeBoolValue(bool val)
		{
			if (this.currentPosition >= this.bufferLen - 1)
			increaseBufferSize();
			*(bool*)(buffer + this.currentPosition) = val;
			this.currentPosition++;

			if (traceOutput)
				this.traceString = this.traceString + "|" + val.ToString();
		}

		public unsafe void writeByteValue(sbyte val)
		{
			if (this.currentPosition >= this.bufferLen - 1)
				increaseBufferSize();
			*(buffer + this.currentPosition) = (byte)val;
			this.currentPosition++;

			if (traceOutput)
				this.traceString = this.traceString + "|" + val.ToString();
		}

		public unsafe void writeBlobValue(byte* val, int len)
		{
			// Doubles until the 2-byte prefix and len bytes fit; for example, a 3000-byte blob at
			// position 4 grows the buffer from 1024 to 2048 to 4096.
			if (this.currentPosition >= this.bufferLen - len - 2)
			{
				do
				{
					increaseBufferSize();
				}
				while (this.currentPosition >= this.bufferLen - len - 2);
			}
			// The checked cast throws OverflowException for blobs over 32767 bytes, and the prefix
			// goes through writeShortValue, which may grow the buffer once more.
			writeShortValue(checked((short)len));
			copyMemory(buffer + this.currentPosition, len, val, len);
			this.currentPosition += len;

			if (traceOutput)
				this.traceString += "|BLOB";
		}

		public unsafe void writeInt64Value(long val)
		{
			if (this.currentPosition >= this.bufferLen - 8)
				increaseBufferSize();
			*(long*)(buffer + this.currentPosition) = val;
			this.currentPosition += 8;

			if (traceOutput)
				this.traceString = this.traceString + "|" + val.ToString();
		}

		/// <summary>
		/// Finishes a written message: the current position becomes the total length, stored both
		/// in the header and in messageLen, and the checked cast throws OverflowException past
		/// 32767 bytes. The output is a new unmanaged block owned by the caller and freed with
		/// Marshal.FreeHGlobal; the return value is its size, 8 more than the message when
		/// withMagic adds the tag.
		/// </summary>
		public unsafe int getBuffer(byte** buffer, bool withMagic)
		{
			short lenOfContent = checked((short)this.currentPosition);
			messageLen = lenOfContent;
			*(short*)(this.buffer + 2) = lenOfContent;
			if (withMagic)
			{
				byte* returnValue = (byte*)Marshal.AllocHGlobal(new IntPtr(messageLen + 8)).ToPointer();
				*buffer = returnValue;
				*(long*)returnValue = MagicTag;
				copyMemory(*buffer + 8, messageLen, this.buffer, messageLen);
				return messageLen + 8;
			}
			byte* iptr = (byte*)Marshal.AllocHGlobal(new IntPtr(messageLen)).ToPointer();
			*buffer = iptr;
			copyMemory(iptr, messageLen, this.buffer, messageLen);
			return messageLen;
		}

		/// <summary>
		/// Takes a complete message, header included, copies it into a new block and sets
		/// messageLen and bufferLen, leaving currentPosition at 0 so reset is needed before the
		/// payload getters.
		/// </summary>
		public unsafe void setBuffer(byte* buffer, int len)
		{
			this.initReader();
			
			short l = (short)len;
			messageLen = l;
			this.bufferLen = l;
			byte* dest = (byte*)Marshal.AllocHGlobal(new IntPtr(l)).ToPointer();
			this.buffer = dest;
			copyMemory(dest, this.bufferLen, buffer, len);
		}

		public static bool TraceOutput
		{
			get { return traceOutput; }
			set { traceOutput = value; }
		}

		/// <summary>
		/// Frees this object's buffer and copies bufferLen bytes of the source, including spare
		/// capacity for a writer, so the copy can continue from the same position.
		/// </summary>
		private unsafe void copyObject(BinMsgIO io)
		{
			byte* ptr = this.buffer;
			if (null != ptr)
				Marshal.FreeHGlobal(new IntPtr(ptr));
			bufferLen = 0;
			currentPosition = io.currentPosition;
			messageLen = io.messageLen;
			this.buffer = null;
			if (io.buffer != null)
			{
				bufferLen = io.bufferLen;
				byte* pv = (byte*)Marshal.AllocHGlobal(new IntPtr(bufferLen)).ToPointer();
				this.buffer = pv;
				copyMemory(pv, bufferLen, io.buffer, bufferLen);
			}
			this.traceString = io.traceString;
		}

		/// <summary>
		/// Doubles the capacity, copies the old bufferLen bytes into the new block and frees the
		/// old one, so any pointer taken into the old buffer is invalid afterwards.
		/// </summary>
		private unsafe void increaseBufferSize()
		{
			int oldLen = this.bufferLen;
			this.bufferLen = oldLen << 1;
			byte* ptr = this.buffer;
			byte* pv = (byte*)Marshal.AllocHGlobal(new IntPtr(this.bufferLen)).ToPointer();
			this.buffer = pv;
			copyMemory(pv, this.bufferLen, ptr, oldLen);
			if (null != ptr)
				Marshal.FreeHGlobal(new IntPtr(ptr));
		}

		public string TraceString
		{
			get { return traceString; }
		}

		/// <summary>
		/// Unmanaged storage owned by this object, replaced by initReader, initWriter, setBuffer
		/// and growth, and freed by Dispose.
		/// </summary>
		private unsafe byte* buffer;
		/// <summary>
		/// Next byte to read or write; while addReaderBuf collects a message, it is the count of
		/// bytes received so far.
		/// </summary>
		private int currentPosition;
		private string traceString;
		/// <summary>
		/// Allocated capacity in write mode, message size in read mode.
		/// </summary>
		private int bufferLen;
		/// <summary>
		/// Total message length including the 4-byte header; the value getters never read past it.
		/// </summary>
		private short messageLen;

		#region IDisposable Members

		[HandleProcessCorruptedStateExceptions]
		protected virtual unsafe void Dispose(bool disposing)
		{
			// Both branches release the unmanaged buffer, so it is freed whichever way Dispose is
			// called.
			if (disposing)
			{
				byte* ptr = this.buffer;
				if (null != ptr)
					Marshal.FreeHGlobal(new IntPtr(ptr));
				this.buffer = null;
			}
			else
			{
				this.freeBuffer();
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
