/*
 * Static helpers that read and write native objects through raw byte offsets: narrow and wide
 * strings with an inline buffer at offset 0, length at 16 and capacity at 20; three-pointer
 * vectors (first at 0, last at 4, end of storage at 8); and the PivotObject, Connection and
 * ConnectionList records. String and vector helpers count terminators, locate data and append
 * elements, handing the real work to std.basic_string and reserveVector. The connection helpers
 * share one ConnectionList, created lazily by getConnectionList or setPort and held in
 * connectionList; its shorts at offsets 58 to 76 form a ten-slot priority list. Each Connection
 * keeps training values in a four-byte array at offset 608 indexed by info number, which
 * setTrainingValue fills and fillDisplayValues reads and resets.
 */
#pragma warning disable 109

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using GARVATRO.Device;
using std;
using PELLERIX.BrilaNo;

internal partial class Module1
{
	/// <summary>
	/// Frees the heap buffer only when capacity is 16 or more, since below that the text sits
	/// inline at offset 0. It then leaves an empty inline string: capacity 15, size 0, and a
	/// terminator in the first byte.
	/// </summary>
	unsafe internal static void ClearString(string_char* self)
	{
		if (16u <= (uint)(*(int*)((byte*)self + 20)))
		{
			delete((void*)(*(int*)self));
		}
		*(int*)((byte*)self + 20) = 15;
		*(int*)((byte*)self + 16) = 0;
		*((sbyte*)self) = 0;
	}

	/// <summary>
	/// The allocator has no state to copy, so self is returned unchanged.
	/// </summary>
	[SpecialName]
	unsafe internal static allocator_char* constructAllocator(allocator_char* self, allocator_char* other)
	{
		return self;
	}

	/// <summary>
	/// No fields are set; self is returned as the caller built it.
	/// </summary>
	unsafe internal static string_val* constructStringVal(string_val* self, allocator_char* _Al)
	{
		return self;
	}

	unsafe internal static allocator_char* constructAllocator(allocator_char* self)
	{
		return self;
	}

	/// <summary>
	/// There is nothing to release.
	/// </summary>
	unsafe internal static void destroyStringVal(string_val* self)
	{
	}

	/// <summary>
	/// Tells whether _Ptr points into the current characters, the range [data, data + size). Data
	/// is the heap pointer at offset 0 when capacity is 16 or more, otherwise the inline buffer
	/// itself. Example: an inline string of size 3 at address A gives true for A to A+2, and false
	/// for A+3 (the terminator) and for null.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool stringInside(string_char* self, sbyte* _Ptr)
	{
		if (_Ptr != null)
		{
			sbyte* data;
			sbyte* start;
			uint capacity = (uint)(*(int*)((byte*)self + 20));
			if (16u <= capacity)
			{
				start = (sbyte*)(*(int*)self);
			}
			else
			{
				start = (sbyte*)self;
			}
			if ((nuint)_Ptr >= (nuint)start)
			{
				if (16u <= capacity)
				{
					data = (sbyte*)(*(int*)self);
				}
				else
				{
					data = (sbyte*)self;
				}
				// The upper bound is exclusive, so the terminator slot counts as outside.
				if ((nuint)(*(int*)((byte*)self + 16) + (nint)data) > (nuint)_Ptr)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// The size is read from offset 16, not recounted.
	/// </summary>
	unsafe internal static uint stringSize(string_char* self)
	{
		return (uint)(*(int*)((byte*)self + 16));
	}

	/// <summary>
	/// For the narrow type the count in chars equals the count in bytes; memmove keeps overlapping
	/// ranges correct.
	/// </summary>
	unsafe internal static sbyte* charTraitsMove(sbyte* _First1, sbyte* _First2, uint _Count)
	{
		return (sbyte*)memmove(_First1, _First2, _Count);
	}

	unsafe internal static uint allocatorMaxSize(allocator_char* self)
	{
		return uint.MaxValue;
	}

	/// <summary>
	/// One below allocatorMaxSize for the narrow type.
	/// </summary>
	unsafe internal static uint stringMaxSize(string_char* self)
	{
		return 4294967294u;
	}

	/// <summary>
	/// The size argument is not used; the block is released with delete alone.
	/// </summary>
	unsafe internal static void deallocate(allocator_char* self, sbyte* _Ptr, uint size)
	{
		delete(_Ptr);
	}

	unsafe internal static void charTraitsAssign(sbyte* _Left, sbyte* _Right)
	{
		*_Left = *_Right;
	}

	/// <summary>
	/// Counts the chars before the first zero: an empty string gives 0 and "abc" gives 3. The first
	/// char is tested before the loop, so the pointer only moves past non-zero chars.
	/// </summary>
	unsafe internal static uint charTraitsLength(sbyte* _First)
	{
		sbyte* end = _First;
		if (*_First != 0)
		{
			while (true)
			{
				end++;
				if (*end == 0)
				{
					break;
				}
			}
		}
		return (uint)(int)((nint)end - (nint)_First);
	}

	/// <summary>
	/// Measures the zero-terminated _Ptr the same way as charTraitsLength and passes pointer and
	/// count to std.basic_string_char.basic_string, which copies into self.
	/// </summary>
	unsafe internal static string_char* stringAssign(string_char* self, sbyte* _Ptr)
	{
		sbyte* end = _Ptr;
		if (*_Ptr != 0)
		{
			do
			{
				end = (sbyte*)((nint)end + 1);
			} while (*end != 0);
		}
		int length = (int)((nint)end - (nint)_Ptr);
		return std.basic_string_char.basic_string(self, _Ptr, (uint)length);
	}

	/// <summary>
	/// Sets self to the empty inline state first, so the assignment below starts from a valid empty
	/// string instead of raw memory.
	/// </summary>
	unsafe internal static string_char* constructString(string_char* self, sbyte* _Ptr)
	{
		*(int*)((byte*)self + 20) = 15;
		*(int*)((byte*)self + 16) = 0;
		*((sbyte*)self) = 0;
		sbyte* end = _Ptr;
		if (*_Ptr != 0)
		{
			do
			{
				end = (sbyte*)((nint)end + 1);
			} while (*end != 0);
		}
		int length = (int)((nint)end - (nint)_Ptr);
		std.basic_string_char.basic_string(self, _Ptr, (uint)length);
		return self;
	}

	/// <summary>
	/// Same steps as stringAssign for a zero-terminated narrow string.
	/// </summary>
	unsafe internal static string_char* stringSet(string_char* self, sbyte* _Ptr)
	{
		sbyte* end = _Ptr;
		if (*_Ptr != 0)
		{
			do
			{
				end = (sbyte*)((nint)end + 1);
			} while (*end != 0);
		}
		int length = (int)((nint)end - (nint)_Ptr);
		return std.basic_string_char.basic_string(self, _Ptr, (uint)length);
	}

	/// <summary>
	/// Wide form: steps two bytes at a time to the 16-bit zero, then halves the byte distance to
	/// get the count in chars; for example, 6 bytes give 3.
	/// </summary>
	unsafe internal static string_wchar* stringSet(string_wchar* self, char* _Ptr)
	{
		char* end = _Ptr;
		if (*((short*)_Ptr) != 0)
		{
			do
			{
				end = (char*)((nint)end + 2);
			} while (*((short*)end) != 0);
		}
		uint _Count = (uint)(int)((nint)end - (nint)_Ptr >> 1);
		return std.basic_string_wchar.basic_string(self, _Ptr, _Count);
	}

	/// <summary>
	/// Wide form of stringInside: the inline limit is 8 chars and the size is counted in chars, so the end
	/// is size * 2 bytes past the start.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool stringInside(string_wchar* self, char* _Ptr)
	{
		if (_Ptr != null)
		{
			char* data;
			char* start;
			uint capacity = (uint)(*(int*)((byte*)self + 20));
			if (8u <= capacity)
			{
				start = (char*)(*(int*)self);
			}
			else
			{
				start = (char*)self;
			}
			if ((nuint)_Ptr >= (nuint)start)
			{
				if (8u <= capacity)
				{
					data = (char*)(*(int*)self);
				}
				else
				{
					data = (char*)self;
				}
				// The size at offset 16 is in chars, so it is doubled to bytes before being added
				// to data.
				if ((nuint)(*(int*)((byte*)self + 16) * 2 + (nint)data) > (nuint)_Ptr)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// The size is in chars, not bytes.
	/// </summary>
	unsafe internal static uint stringSize(string_wchar* self)
	{
		return (uint)(*(int*)((byte*)self + 16));
	}

	/// <summary>
	/// _N is in chars and is doubled to bytes for memmove.
	/// </summary>
	unsafe internal static char* wmemmove(char* _S1, char* _S2, uint _N)
	{
		return (char*)memmove(_S1, _S2, _N * 2);
	}

	/// <summary>
	/// Same byte doubling as wmemmove.
	/// </summary>
	unsafe internal static char* charTraitsMove(char* _First1, char* _First2, uint _Count)
	{
		return (char*)memmove(_First1, _First2, _Count * 2);
	}

	/// <summary>
	/// Half the narrow limit, since each char takes two bytes.
	/// </summary>
	unsafe internal static uint allocatorMaxSize(allocator_wchar* self)
	{
		return int.MaxValue;
	}

	/// <summary>
	/// One below allocatorMaxSize for the wide type.
	/// </summary>
	unsafe internal static uint stringMaxSize(string_wchar* self)
	{
		return 2147483646u;
	}

	/// <summary>
	/// The second argument passed to allocateWChars is 0 here.
	/// </summary>
	unsafe internal static char* allocate(allocator_wchar* self, uint _Count)
	{
		return allocateWChars(_Count, 0);
	}

	/// <summary>
	/// The size argument is not used.
	/// </summary>
	unsafe internal static void deallocate(allocator_wchar* self, char* _Ptr, uint size)
	{
		delete(_Ptr);
	}

	/// <summary>
	/// Copies one 16-bit char.
	/// </summary>
	unsafe internal static void charTraitsAssign(char* _Left, char* _Right)
	{
		*((short*)_Left) = *((short*)_Right);
	}

	/// <summary>
	/// Stores the new size, then writes a zero char right after the last kept char so the text
	/// stays terminated. Data is inline when capacity is below 8. Example: _Newsize 5 writes the
	/// terminator at byte offset 10 from the data start.
	/// </summary>
	unsafe internal static void stringSetSize(string_wchar* self, uint _Newsize)
	{
		*(int*)((byte*)self + 16) = unchecked((int)_Newsize);
		char* text;
		if (8u <= (uint)(*(int*)((byte*)self + 20)))
		{
			text = (char*)(*(int*)self);
		}
		else
		{
			text = (char*)self;
		}
		*(short*)((byte*)text + (int)(_Newsize * 2u)) = 0;
	}

	/// <summary>
	/// Wide charTraitsLength, giving a count in chars; for example, 8 bytes to the terminator give
	/// 4.
	/// </summary>
	unsafe internal static uint charTraitsLength(char* _First)
	{
		char* end = _First;
		if (*((short*)_First) != 0)
		{
			while (true)
			{
				end = (char*)((nint)end + 2);
				if (*((short*)end) == 0)
				{
					break;
				}
			}
		}
		return (uint)(int)((nint)end - (nint)_First >> 1);
	}

	/// <summary>
	/// Measures the zero-terminated wide _Ptr and passes it, with its char count, to
	/// std.basic_string_wchar.basic_string.
	/// </summary>
	unsafe internal static string_wchar* stringAssign(string_wchar* self, char* _Ptr)
	{
		char* end = _Ptr;
		if (*((short*)_Ptr) != 0)
		{
			do
			{
				end = (char*)((nint)end + 2);
			} while (*((short*)end) != 0);
		}
		uint length = (uint)(int)((nint)end - (nint)_Ptr >> 1);
		return std.basic_string_wchar.basic_string(self, _Ptr, length);
	}

	/// <summary>
	/// Appends one copy of _Ch through the count-and-char overload.
	/// </summary>
	unsafe internal static string_char* stringAppend(string_char* self, sbyte _Ch)
	{
		return stringAppend(self, 1u, _Ch);
	}

	/// <summary>
	/// Default construction: an empty inline string with capacity 15 and size 0, taking no heap
	/// memory.
	/// </summary>
	unsafe internal static string_char* constructString(string_char* self)
	{
		*(int*)((byte*)self + 20) = 15;
		*(int*)((byte*)self + 16) = 0;
		*((sbyte*)self) = 0;
		return self;
	}

	/// <summary>
	/// Writes the flag byte at offset 8 that bbu reads back.
	/// </summary>
	unsafe internal static void bbt(PivotObject* pivot, [MarshalAs(UnmanagedType.U1)] bool value)
	{
		*(bool*)((byte*)pivot + 8) = value;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool bbu(PivotObject* self)
	{
		return *((byte*)self + 8) != 0;
	}

	/// <summary>
	/// The byte at offset 9 is the one setLightShow checks before touching the device.
	/// </summary>
	unsafe internal static void setBluetoothLink(PivotObject* pivot, [MarshalAs(UnmanagedType.U1)] bool value)
	{
		*(bool*)((byte*)pivot + 9) = value;
	}

	/// <summary>
	/// Byte at offset 10, read back by isSmartLink.
	/// </summary>
	unsafe internal static void setSmartLink(PivotObject* pivot, [MarshalAs(UnmanagedType.U1)] bool value)
	{
		*(bool*)((byte*)pivot + 10) = value;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool isBluetoothLink(PivotObject* self)
	{
		return *((byte*)self + 9) != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool isSmartLink(PivotObject* self)
	{
		return *((byte*)self + 10) != 0;
	}

	/// <summary>
	/// Acts only when the flag at offset 9 (set by setBluetoothLink) is on and the handle at offset
	/// 72 is non-zero; otherwise the call does nothing. The handle is resolved to a ZalvevexDevice2
	/// through getZalvevexDevice.
	/// </summary>
	unsafe internal static void setLightShow(PivotObject* self, [MarshalAs(UnmanagedType.U1)] bool on)
	{
		if (*((byte*)self + 9) != 0)
		{
			uint handle = (uint)(*(int*)((byte*)self + 72));
			if (handle != 0u)
			{
				getZalvevexDevice((gcroot_ZalvevexDevice2*)handle).HasLightShow = on;
			}
		}
	}

	unsafe internal static int getComPort(PivotObject* self)
	{
		return *(int*)((byte*)self + 1692);
	}

	/// <summary>
	/// Any non-zero byte at offset 67 counts as true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool usesAltSignals(PivotObject* self)
	{
		return *((byte*)self + 67) != 0;
	}

	unsafe internal static void bcg(ConnectionList* self, int id)
	{
		*(int*)((byte*)self + 40) = id;
	}

	unsafe internal static int bch(ConnectionList* self)
	{
		return *(int*)((byte*)self + 44);
	}

	unsafe internal static long bci(ConnectionList* self)
	{
		return *(long*)((byte*)self + 48);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool bcj(ConnectionList* self)
	{
		return *((byte*)self + 56) != 0;
	}

	/// <summary>
	/// Offset 57 is written here and read back by bcl.
	/// </summary>
	unsafe internal static void bck(ConnectionList* self, [MarshalAs(UnmanagedType.U1)] bool v)
	{
		*(bool*)((byte*)self + 57) = v;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool bcl(ConnectionList* self)
	{
		return *((byte*)self + 57) != 0;
	}

	/// <summary>
	/// Queues freeConnectionList to run at process exit through _atexit_m.
	/// </summary>
	unsafe internal static void registerFreeConnectionList()
	{
		_atexit_m((delegate*<void>)&freeConnectionList);
	}

	internal static int bco()
	{
		return th;
	}

	/// <summary>
	/// Same reset as ClearString; self is not used.
	/// </summary>
	unsafe internal static void ClearText(Connection* self, string_char* text)
	{
		if (16u <= (uint)(*(int*)((byte*)text + 20)))
		{
			delete((void*)(*(int*)text));
		}
		*(int*)((byte*)text + 20) = 15;
		*(int*)((byte*)text + 16) = 0;
		*((sbyte*)text) = 0;
	}

	/// <summary>
	/// Looks up the port record for iNewTPport and stores its pointer at offset 320 and the number
	/// at 312, even when the number is zero or negative. Only a positive number opens the port and
	/// applies iTPflags. The method then makes sure the shared ConnectionList exists, clears its
	/// counters, and zeroes the fields at 32 and 36 that beg, bcy and beh read.
	/// </summary>
	unsafe internal static void setPort(Connection* self, int iNewTPport, int iTPflags)
	{
		PivotObject* port = portAt(getPortList(), findPort(getPortList(), iNewTPport));
		*(int*)((byte*)self + 320) = (int)port;
		*(int*)((byte*)self + 312) = iNewTPport;
		if (0 < iNewTPport)
		{
			OpenComPort(port, iNewTPport);
			// Reads back the pointer just stored at offset 320.
			SetOptions((PivotObject*)(*(int*)((byte*)self + 320)), iTPflags);
		}
		// The shared list is created on first use, as in getConnectionList.
		if (connectionList == null)
		{
			ConnectionList* memory = (ConnectionList*)@new(136u);
			bool constructed = false;
			ConnectionList* list;
			try
			{
				if (memory != null)
				{
					list = constructConnectionList(memory);
					constructed = true;
				}
				else
				{
					list = null;
					constructed = true;
				}
			}
			finally
			{
				if (!constructed)
				{
					delete(memory);
				}
			}
			connectionList = list;
		}
		// This runs on every setPort call, whether or not the list was just created.
		clearCounters(connectionList);
		*(int*)((byte*)self + 36) = 0;
		*(int*)((byte*)self + 32) = 0;
	}

	/// <summary>
	/// The options come from the port record at offset 320, the one setPort stored.
	/// </summary>
	unsafe internal static int getPortOptions(Connection* self)
	{
		return GetOptions((PivotObject*)(*(int*)((byte*)self + 320)));
	}

	/// <summary>
	/// True only when all four low bits of the field at 36 are set: 0x1F gives true and 0x0B false.
	/// Either way the fields at 36 and 32 are cleared, so a second call returns false until the
	/// bits are set again.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool bcy(Connection* self)
	{
		bool complete = (*(int*)((byte*)self + 36) & 15) == 15;
		*(int*)((byte*)self + 36) = 0;
		*(int*)((byte*)self + 32) = 0;
		return complete;
	}

	/// <summary>
	/// Milliseconds from dwStart to now from GetTickCount, kept to the low 28 bits. A start not
	/// after now gives a positive count (start 400, now 1000 gives 600). A start later than now
	/// gives the negated gap (start 500, now 200 gives -300). A gap wider than 28 bits wraps, so
	/// 0x10000005 gives 5.
	/// </summary>
	internal static int ticksSince(uint dwStart)
	{
		uint tickCount = GetTickCount();
		if (tickCount >= dwStart)
		{
			return (int)(tickCount - dwStart) & 0xfffffff;
		}
		return -((int)(dwStart - tickCount) & 0xfffffff);
	}

	/// <summary>
	/// Scans all ten short slots at offsets 58 to 76 of the shared list for eIndex without stopping
	/// at a match; self is not used.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool inPriorityList(Connection* self, eTypErgo eIndex)
	{
		bool found = false;
		int offset = 58;
		do
		{
			if (*(short*)((byte*)getConnectionList() + offset) == (int)eIndex)
			{
				found = true;
			}
			offset = offset + 2;
		}
		while (offset < 78);
		return found;
	}

	/// <summary>
	/// Moves eIndex to the front of the ten-slot priority list in the shared ConnectionList. If it
	/// is found at position p, the p entries before it each shift back one slot, overwriting its
	/// old copy. If it is absent, it is added only when bAllowNew is true: the first nine entries
	/// shift back and the tenth is dropped. Example: [A, B, C, D, ...] with C gives [C, A, B, D,
	/// ...].
	/// </summary>
	unsafe internal static void prioritize(Connection* self, eTypErgo eIndex, [MarshalAs(UnmanagedType.U1)] bool bAllowNew)
	{
		int count = 9;
		int position = 0;
		int offset = 58;
		bool found = false;
		do
		{
			if (*(short*)((byte*)getConnectionList() + offset) == (int)eIndex)
			{
				found = true;
				break;
			}
			position++;
			offset = offset + 2;
		}
		while (offset < 78);
		if (found)
		{
			count = position;
		}
		else if (!bAllowNew)
		{
			return;
		}
		// Walks from the last slot to move down to slot 0, copying each entry one slot later;
		// going backwards means no entry is overwritten before it is copied.
		int slot = count - 1;
		if (0 <= slot)
		{
			int slotOffset = slot * 2 + 58;
			do
			{
				// An entry already equal to eIndex is not copied forward.
				if (*(short*)((byte*)getConnectionList() + slotOffset) != (int)eIndex)
				{
					ConnectionList* source = (ConnectionList*)((byte*)getConnectionList() + slotOffset);
					*(short*)((byte*)getConnectionList() + slotOffset + 2) = *(short*)source;
				}
				slot--;
				slotOffset = slotOffset - 2;
			}
			while (0 <= slot);
		}
		*(short*)((byte*)getConnectionList() + 58) = unchecked((short)((int)eIndex));
	}

	/// <summary>
	/// Stores a training value for info numbers 1 to 11 (switch cases 0 to 10). Number 1 goes to
	/// csg as a rounded whole value; number 2 goes to csh and number 3 to csg after scaling by 10,
	/// using the pivot at offset 316, and their return values replace fWert. Number 9 is scaled by
	/// 10 unless at or below -1, and number 11 switches the light show. The rounded result lands at
	/// offset 608 + 4 * iTDS_InfoNr, so number 2 goes to 616.
	/// </summary>
	unsafe internal static void setTrainingValue(Connection* self, int iTDS_InfoNr, double fWert)
	{
		switch (iTDS_InfoNr - 1)
		{
		case 0:
			fWert = csg((PivotObject*)(*(int*)((byte*)self + 316)), (int)RoundTo(fWert, 0));
			break;
		case 1:
			fWert = csh((PivotObject*)(*(int*)((byte*)self + 316)), (int)RoundTo(fWert * 10.0, 0));
			break;
		case 2:
			fWert = csg((PivotObject*)(*(int*)((byte*)self + 316)), (int)RoundTo(fWert * 10.0, 0));
			break;
		case 3:
			break;
		case 4:
			break;
		case 5:
			break;
		case 6:
			break;
		case 7:
			break;
		case 8:
			// Example: 2.34 becomes 23, while -1.0 stays -1.0.
			double scaled;
			if (fWert > -1.0)
			{
				scaled = unchecked((int)Math.Round(fWert * 10.0));
			}
			else
			{
				scaled = fWert;
			}
			fWert = scaled;
			break;
		case 9:
			break;
		case 10:
			// Only a value that rounds to exactly 1 turns the light show on; any other value turns
			// it off.
			byte isOn;
			if (RoundTo(fWert, 0) == 1.0)
			{
				isOn = 1;
			}
			else
			{
				isOn = 0;
			}
			setLightShow(self, isOn != 0);
			break;
		}
		*(int*)((byte*)self + iTDS_InfoNr * 4 + 608) = (int)RoundTo(fWert, 0);
	}

	/// <summary>
	/// Copies training values into display fields, using the device class at the index held at
	/// offset 12. Offset 628 (info 5) is divided by 10 for class type 4 and by 100 otherwise, into
	/// 92; 632 (info 6) is divided by 1000 into 100; 636 and 640 (info 7 and 8) go to 104 and 152.
	/// The divisions are on ints, so they truncate before RoundTo: 1234 / 100 gives 12. Info slots
	/// 1 to 3 are then reset to the class minValue, -127 and 0.
	/// </summary>
	unsafe internal static void fillDisplayValues(Connection* self)
	{
		GARVATRO.DeviceList.DeviceClass deviceClass = DeviceFactory.DeviceList.classes[*(int*)((byte*)self + 12)];
		if (deviceClass.devType == 4)
		{
			*(int*)((byte*)self + 92) = (int)RoundTo(*(int*)((byte*)self + 628) / 10, 0);
		}
		else
		{
			*(int*)((byte*)self + 92) = (int)RoundTo(*(int*)((byte*)self + 628) / 100, 0);
		}
		*(int*)((byte*)self + 100) = (int)RoundTo(*(int*)((byte*)self + 632) / 1000, 0);
		*(int*)((byte*)self + 104) = (int)RoundTo(*(int*)((byte*)self + 636), 0);
		*(int*)((byte*)self + 152) = (int)RoundTo(*(int*)((byte*)self + 640), 0);
		GARVATRO.DeviceList.DeviceClass limits = DeviceFactory.DeviceList.classes[*(int*)((byte*)self + 12)];
		*(int*)((byte*)self + 612) = unchecked((int)limits.minValue);
		*(int*)((byte*)self + 616) = -127;
		*(int*)((byte*)self + 620) = 0;
	}

	/// <summary>
	/// Records the flag at offset 4, then forwards it to the pivot at offset 316.
	/// </summary>
	unsafe internal static void setConnectionStandby(Connection* self, [MarshalAs(UnmanagedType.U1)] bool on)
	{
		*(bool*)((byte*)self + 4) = on;
		SetStandby((PivotObject*)(*(int*)((byte*)self + 316)), on);
	}

	/// <summary>
	/// True only when bFeature is true and the ergo type at offset 0 equals the value at offset
	/// 340.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool isFeatureSupported(Connection* self, [MarshalAs(UnmanagedType.U1)] bool bFeature)
	{
		byte supported;
		if (*(int*)self == *(int*)((byte*)self + 340) && bFeature)
		{
			supported = 1;
		}
		else
		{
			supported = 0;
		}
		return supported != 0;
	}

	/// <summary>
	/// Returns -4 when maxDataLen is below 384, and -21 when the ergo-type match at offset 340 or
	/// the device's DeviceCoursesBinaryFormat feature is missing. Otherwise the pivot read takes
	/// its length from offset 124 of the shared list, not from maxDataLen. Any negative result is
	/// reported as -1; a non-negative result is passed back as is.
	/// </summary>
	unsafe internal static int readCourseData(Connection* self, short* Buffer, int maxDataLen)
	{
		int result;
		if (maxDataLen < 384)
		{
			result = -4;
		}
		else
		{
			// The device index at offset 8 selects the device entry.
			GARVATRO.DeviceList.Device device = DeviceFactory.DeviceList.devices[*(int*)((byte*)self + 8)];
			int supported;
			if (*(int*)self == *(int*)((byte*)self + 340) && device.features.DeviceCoursesBinaryFormat)
			{
				supported = 1;
			}
			else
			{
				supported = 0;
			}
			if ((byte)supported == 0)
			{
				result = -21;
			}
			else
			{
				result = readCourseData((PivotObject*)(*(int*)((byte*)self + 316)), Buffer, *(int*)((byte*)getConnectionList() + 124));
				if (result < 0)
				{
					result = -1;
				}
			}
		}
		return result;
	}

	unsafe internal static PivotObject* getPivot(Connection* self)
	{
		return (PivotObject*)(*(int*)((byte*)self + 316));
	}

	unsafe internal static int bec(Connection* self)
	{
		return *(int*)((byte*)self + 308);
	}

	unsafe internal static eTypErgo getErgoType(Connection* self)
	{
		return (eTypErgo)(*(int*)self);
	}

	unsafe internal static int getPort(Connection* self)
	{
		return *(int*)((byte*)self + 312);
	}

	/// <summary>
	/// Returns the same value as getPortOptions.
	/// </summary>
	unsafe internal static int getTPflags(Connection* self)
	{
		return GetOptions((PivotObject*)(*(int*)((byte*)self + 320)));
	}

	/// <summary>
	/// The field at 32 is cleared by setPort, bcy and beh.
	/// </summary>
	unsafe internal static int beg(Connection* self)
	{
		return *(int*)((byte*)self + 32);
	}

	/// <summary>
	/// Same test and reset as bcy.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool beh(Connection* self)
	{
		bool complete = (*(int*)((byte*)self + 36) & 15) == 15;
		*(int*)((byte*)self + 36) = 0;
		*(int*)((byte*)self + 32) = 0;
		return complete;
	}

	/// <summary>
	/// This index selects from DeviceFactory.DeviceList.devices, as readCourseData does.
	/// </summary>
	unsafe internal static int getDeviceIndex(Connection* self)
	{
		return *(int*)((byte*)self + 8);
	}

	/// <summary>
	/// Clears and then tidies the vector at offset 96.
	/// </summary>
	unsafe internal static void bez(bu* self)
	{
		bu* inner = (bu*)((byte*)self + 96);
		clearVector(inner);
		tidyVector((cu*)inner);
	}

	unsafe internal static ConnectionList* getConnectionList()
	{
		if (connectionList == null)
		{
			ConnectionList* memory = (ConnectionList*)@new(136u);
			bool constructed = false;
			ConnectionList* list;
			try
			{
				if (memory != null)
				{
					list = constructConnectionList(memory);
					constructed = true;
				}
				else
				{
					list = null;
					constructed = true;
				}
			}
			finally
			{
				// constructed is still false only if constructConnectionList threw; the raw block
				// is then freed and the exception goes on, leaving connectionList unset.
				if (!constructed)
				{
					delete(memory);
				}
			}
			connectionList = list;
		}
		return connectionList;
	}

	/// <summary>
	/// Starts from the empty inline state, then copies _Right from position 0 with the largest
	/// count, which takes the whole string, as npos does in the standard string.
	/// </summary>
	[SpecialName]
	unsafe internal static string_char* constructString(string_char* self, string_char* _Right)
	{
		*(int*)((byte*)self + 20) = 15;
		*(int*)((byte*)self + 16) = 0;
		*((sbyte*)self) = 0;
		stringAssign(self, _Right, 0u, uint.MaxValue);
		return self;
	}

	unsafe internal static string_char* stringSet(string_char* self, string_char* _Right)
	{
		return stringAssign(self, _Right);
	}

	/// <summary>
	/// Reads the same offset as stringSize.
	/// </summary>
	unsafe internal static uint stringLength(string_char* self)
	{
		return (uint)(*(int*)((byte*)self + 16));
	}

	/// <summary>
	/// Measures the zero-terminated _Ptr and searches for that many chars from _Off through the
	/// four-argument overload.
	/// </summary>
	unsafe internal static uint stringFind(string_char* self, sbyte* _Ptr, uint _Off)
	{
		sbyte* end = _Ptr;
		if (*_Ptr != 0)
		{
			do
			{
				end = (sbyte*)((nint)end + 1);
			} while (*end != 0);
		}
		int length = (int)((nint)end - (nint)_Ptr);
		return stringFind(self, _Ptr, _Off, (uint)length);
	}

	unsafe internal static string_wchar* stringSet(string_wchar* self, string_wchar* _Right)
	{
		return stringAssign(self, _Right);
	}

	/// <summary>
	/// The handle holds a GCHandle whose target must be an ZalvevexDevice2, or the cast throws.
	/// </summary>
	[SecuritySafeCritical]
	unsafe internal static ZalvevexDevice2 getZalvevexDevice(gcroot_ZalvevexDevice2* handle)
	{
		IntPtr handlePointer = new IntPtr(*(int*)handle);
		GCHandle target = (GCHandle)handlePointer;
		return (ZalvevexDevice2)target.Target;
	}

	/// <summary>
	/// Element count is the byte distance from first to last divided by 4; for example, 12 bytes
	/// give 3.
	/// </summary>
	unsafe internal static uint vectorSize(vector_PivotObject* self)
	{
		return unchecked((uint)(*(int*)((byte*)self + 4) - *(int*)self >> 2));
	}

	/// <summary>
	/// Returns the address of element _Pos from the first pointer; _Pos is not checked against
	/// vectorSize.
	/// </summary>
	unsafe internal static PivotObject** vectorAt(vector_PivotObject* self, uint _Pos)
	{
		return (PivotObject**)((int)(_Pos * 4u) + *(int*)self);
	}

	/// <summary>
	/// An empty vector has all three pointers at zero, and no storage is taken.
	/// </summary>
	unsafe internal static vector_int* constructVector(vector_int* self)
	{
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
		return self;
	}

	/// <summary>
	/// Frees storage only when first is non-null, then zeroes all three pointers, so a second call
	/// finds nothing to free.
	/// </summary>
	unsafe internal static void destroyVector(vector_int* self)
	{
		if (0 != *(int*)self)
		{
			orphanAll((_Container_base0*)self);
			delete((void*)(*(int*)self));
		}
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
	}

	unsafe internal static uint vectorSize(vector_int* self)
	{
		return unchecked((uint)(*(int*)((byte*)self + 4) - *(int*)self >> 2));
	}

	unsafe internal static int* vectorAt(vector_int* self, uint _Pos)
	{
		return (int*)((int)(_Pos * 4u) + *(int*)self);
	}

	/// <summary>
	/// Appends *_Val. If _Val points inside the elements already held, [first, last), its index is
	/// taken before reserveVector grows a full vector (last equal to the end of storage at offset
	/// 8). The source is then re-read from that index in the buffer as it stands after growth.
	/// Otherwise the value is read through _Val directly. The new slot at last is written only when
	/// it is non-null, and last then moves on 4 bytes.
	/// </summary>
	unsafe internal static void vectorPushBack(vector_int* self, int* _Val)
	{
		uint last = (uint)(*(int*)((byte*)self + 4));
		int inside;
		if (!((nuint)_Val >= last) && !((uint)(*(int*)self) > (nuint)_Val))
		{
			inside = 1;
		}
		else
		{
			inside = 0;
		}
		int* target;
		void* slot;
		if ((byte)inside != 0)
		{
			// The index is counted from the old first pointer; for example, _Val 8 bytes past
			// first gives 1.
			nint index = (nint)_Val - *(int*)self >> 2;
			if ((int)last == *(int*)((byte*)self + 8))
			{
				reserveVector(self, 1u);
			}
			int* source = (int*)(index * 4 + *(int*)self);
			target = (int*)(*(int*)((byte*)self + 4));
			int* allocated = target;
			bool stored = false;
			try
			{
				if (target == null)
				{
					stored = true;
				}
				else
				{
					*target = *source;
					stored = true;
				}
			}
			finally
			{
				// stored stays false only if the copy above threw; the slot is then handed to
				// delete before the exception continues.
				if (!stored)
				{
					delete((void*)allocated, (void*)target);
				}
			}
			*(int*)((byte*)self + 4) = *(int*)((byte*)self + 4) + 4;
		}
		else
		{
			if ((int)last == *(int*)((byte*)self + 8))
			{
				reserveVector(self, 1u);
			}
			slot = (void*)(*(int*)((byte*)self + 4));
			int* allocated = (int*)slot;
			bool stored = false;
			try
			{
				if (slot == null)
				{
					stored = true;
				}
				else
				{
					*(int*)slot = *_Val;
					stored = true;
				}
			}
			finally
			{
				if (!stored)
				{
					delete((void*)allocated, slot);
				}
			}
			*(int*)((byte*)self + 4) = *(int*)((byte*)self + 4) + 4;
		}
	}

	/// <summary>
	/// Same empty state as the int vector.
	/// </summary>
	unsafe internal static vector_Connection* constructVector(vector_Connection* self)
	{
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
		return self;
	}

	/// <summary>
	/// Same release and zeroing as the int vector.
	/// </summary>
	unsafe internal static void destroyVector(vector_Connection* self)
	{
		if (0 != *(int*)self)
		{
			orphanAll((_Container_base0*)self);
			delete((void*)(*(int*)self));
		}
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
	}

	unsafe internal static uint vectorSize(vector_Connection* self)
	{
		return unchecked((uint)(*(int*)((byte*)self + 4) - *(int*)self >> 2));
	}

	unsafe internal static Connection** vectorAt(vector_Connection* self, uint _Pos)
	{
		return (Connection**)((int)(_Pos * 4u) + *(int*)self);
	}

	/// <summary>
	/// Same self-referencing append as vectorPushBack, for Connection pointers.
	/// </summary>
	unsafe internal static void vectorPushBack(vector_Connection* self, Connection** _Val)
	{
		uint last = (uint)(*(int*)((byte*)self + 4));
		int inside;
		if (!((nuint)_Val >= last) && !((uint)(*(int*)self) > (nuint)_Val))
		{
			inside = 1;
		}
		else
		{
			inside = 0;
		}
		Connection** target;
		void* slot;
		if ((byte)inside != 0)
		{
			// The index is saved before growth, as in the int version.
			nint index = (nint)_Val - *(int*)self >> 2;
			if ((int)last == *(int*)((byte*)self + 8))
			{
				reserveVector(self, 1u);
			}
			Connection** source = (Connection**)(index * 4 + *(int*)self);
			target = (Connection**)(*(int*)((byte*)self + 4));
			Connection** allocated = target;
			bool stored = false;
			try
			{
				if (target == null)
				{
					stored = true;
				}
				else
				{
					*(int*)target = *(int*)source;
					stored = true;
				}
			}
			finally
			{
				if (!stored)
				{
					delete((void*)allocated, (void*)target);
				}
			}
			*(int*)((byte*)self + 4) = *(int*)((byte*)self + 4) + 4;
		}
		else
		{
			if ((int)last == *(int*)((byte*)self + 8))
			{
				reserveVector(self, 1u);
			}
			slot = (void*)(*(int*)((byte*)self + 4));
			Connection** allocated = (Connection**)slot;
			bool stored = false;
			try
			{
				if (slot == null)
				{
					stored = true;
				}
				else
				{
					*(int*)slot = *(int*)_Val;
					stored = true;
				}
			}
			finally
			{
				if (!stored)
				{
					delete((void*)allocated, slot);
				}
			}
			*(int*)((byte*)self + 4) = *(int*)((byte*)self + 4) + 4;
		}
	}

	unsafe internal static vector_string* constructVector(vector_string* self)
	{
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
		return self;
	}

	/// <summary>
	/// Append for 28-byte string elements. The new slot is first set to an empty string so that stringAssign
	/// copies into a valid object.
	/// </summary>
	unsafe internal static void vectorPushBack(vector_string* self, string_char* _Val)
	{
		uint last = (uint)(*(int*)((byte*)self + 4));
		int inside;
		if (!((nuint)_Val >= last) && !((uint)(*(int*)self) > (nuint)_Val))
		{
			inside = 1;
		}
		else
		{
			inside = 0;
		}
		string_char* target;
		string_char* slot;
		if ((byte)inside != 0)
		{
			// Elements are 28 bytes, so the index divides by 28; for example, 56 bytes past first
			// gives 2.
			nint index = ((nint)_Val - *(int*)self) / 28;
			if ((int)last == *(int*)((byte*)self + 8))
			{
				reserveVector(self, 1u);
			}
			string_char* source = (string_char*)(index * 28 + *(int*)self);
			target = (string_char*)(*(int*)((byte*)self + 4));
			string_char* allocated = target;
			bool stored = false;
			try
			{
				if (target == null)
				{
					stored = true;
				}
				else
				{
					*(int*)((byte*)target + 20) = 15;
					*(int*)((byte*)target + 16) = 0;
					*((sbyte*)target) = 0;
					// Copies from the element found again after any growth.
					stringAssign(target, source);
					stored = true;
				}
			}
			finally
			{
				if (!stored)
				{
					delete((void*)allocated, (void*)target);
				}
			}
			*(int*)((byte*)self + 4) = *(int*)((byte*)self + 4) + 28;
		}
		else
		{
			if ((int)last == *(int*)((byte*)self + 8))
			{
				reserveVector(self, 1u);
			}
			slot = (string_char*)(*(int*)((byte*)self + 4));
			string_char* allocated = slot;
			bool stored = false;
			try
			{
				if (slot == null)
				{
					stored = true;
				}
				else
				{
					*(int*)((byte*)slot + 20) = 15;
					*(int*)((byte*)slot + 16) = 0;
					*((sbyte*)slot) = 0;
					stringAssign(slot, _Val);
					stored = true;
				}
			}
			finally
			{
				if (!stored)
				{
					delete((void*)allocated, (void*)slot);
				}
			}
			*(int*)((byte*)self + 4) = *(int*)((byte*)self + 4) + 28;
		}
	}

	/// <summary>
	/// Releasing the elements and storage is left entirely to tidyVector.
	/// </summary>
	unsafe internal static void destroyVector(vector_string* self)
	{
		tidyVector(self);
	}

	unsafe internal static uint vectorSize(vector_string* self)
	{
		// Byte span divided by the 28-byte element size.
		return unchecked((uint)((*(int*)((byte*)self + 4) - *(int*)self) / 28));
	}

	unsafe internal static string_char* vectorAt(vector_string* self, uint _Pos)
	{
		// Element _Pos sits _Pos * 28 bytes past first and is not checked against the size.
		return (string_char*)((int)(_Pos * 28u) + *(int*)self);
	}

	unsafe internal static vector_IXMLDOMNode* constructVector(vector_IXMLDOMNode* self)
	{
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
		return self;
	}

	/// <summary>
	/// Same release and zeroing as the int vector.
	/// </summary>
	unsafe internal static void destroyVector(vector_IXMLDOMNode* self)
	{
		if (0 != *(int*)self)
		{
			orphanAll((_Container_base0*)self);
			delete((void*)(*(int*)self));
		}
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
	}

	unsafe internal static uint vectorSize(vector_IXMLDOMNode* self)
	{
		return unchecked((uint)(*(int*)((byte*)self + 4) - *(int*)self >> 2));
	}

	unsafe internal static IXMLDOMNode** vectorAt(vector_IXMLDOMNode* self, uint _Pos)
	{
		return (IXMLDOMNode**)((int)(_Pos * 4u) + *(int*)self);
	}

	/// <summary>
	/// Same self-referencing append as vectorPushBack, for node pointers.
	/// </summary>
	unsafe internal static void vectorPushBack(vector_IXMLDOMNode* self, IXMLDOMNode** _Val)
	{
		uint last = (uint)(*(int*)((byte*)self + 4));
		int inside;
		if (!((nuint)_Val >= last) && !((uint)(*(int*)self) > (nuint)_Val))
		{
			inside = 1;
		}
		else
		{
			inside = 0;
		}
		IXMLDOMNode** target;
		void* slot;
		if ((byte)inside != 0)
		{
			// The index is saved before growth, as in the int version.
			nint index = (nint)_Val - *(int*)self >> 2;
			if ((int)last == *(int*)((byte*)self + 8))
			{
				reserveVector(self, 1u);
			}
			IXMLDOMNode** source = (IXMLDOMNode**)(index * 4 + *(int*)self);
			target = (IXMLDOMNode**)(*(int*)((byte*)self + 4));
			IXMLDOMNode** allocated = target;
			bool stored = false;
			try
			{
				if (target == null)
				{
					stored = true;
				}
				else
				{
					*(int*)target = *(int*)source;
					stored = true;
				}
			}
			finally
			{
				if (!stored)
				{
					delete((void*)allocated, (void*)target);
				}
			}
			*(int*)((byte*)self + 4) = *(int*)((byte*)self + 4) + 4;
		}
		else
		{
			if ((int)last == *(int*)((byte*)self + 8))
			{
				reserveVector(self, 1u);
			}
			slot = (void*)(*(int*)((byte*)self + 4));
			IXMLDOMNode** allocated = (IXMLDOMNode**)slot;
			bool stored = false;
			try
			{
				if (slot == null)
				{
					stored = true;
				}
				else
				{
					*(int*)slot = *(int*)_Val;
					stored = true;
				}
			}
			finally
			{
				if (!stored)
				{
					delete((void*)allocated, slot);
				}
			}
			*(int*)((byte*)self + 4) = *(int*)((byte*)self + 4) + 4;
		}
	}
}
