/*
 * Implements two device interfaces as flat functions over raw memory. The demo interface keeps its
 * devices in a native vector of 232-byte records and answers most queries with fixed values. The
 * ergo interface forwards each call to a native driver, passing the handle stored at offset 8 of
 * the ergo object. Demo setters write doubles at fixed offsets of a record, and the constructors
 * zero the counters and totals before initDeviceValues sets the live defaults. The vector helpers
 * keep begin, end and capacity pointers at offsets 0, 4 and 8 as 32-bit ints and derive every
 * count from their byte spans.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GARVATRO.Device;

internal partial class Module1
{
	/// <summary>
	/// Writes the live double at offset 144. This is a separate field from the one setRPM writes at
	/// 192. initDeviceValues resets this one to 0 and sets the other to 90.
	/// </summary>
	internal static unsafe void updateRPM(InterfaceDemo.DemoDevice* device, double value)
	{
		*(double*)((byte*)device + 144) = value;
	}

	/// <summary>
	/// Writes the live double at offset 152, which initDeviceValues resets to 0.
	/// </summary>
	internal static unsafe void updateCurrentSpeed(InterfaceDemo.DemoDevice* device, double value)
	{
		*(double*)((byte*)device + 152) = value;
	}

	/// <summary>
	/// Writes offset 160. initDeviceValues zeroes it, but then overwrites it with the stored total
	/// at 224 when the stored time at 208 is positive.
	/// </summary>
	internal static unsafe void updateStrokes(InterfaceDemo.DemoDevice* device, double value)
	{
		*(double*)((byte*)device + 160) = value;
	}

	/// <summary>
	/// Writes offset 168, one of the twenty doubles from 24 to 176 that initDeviceValues clears.
	/// </summary>
	internal static unsafe void updateSPM(InterfaceDemo.DemoDevice* device, double value)
	{
		*(double*)((byte*)device + 168) = value;
	}

	/// <summary>
	/// Writes offset 176. This is the live field that initDeviceValues fills from the stored time
	/// at 208 when that time is positive.
	/// </summary>
	internal static unsafe void updateZeit(InterfaceDemo.DemoDevice* device, double value)
	{
		*(double*)((byte*)device + 176) = value;
	}

	/// <summary>
	/// Stores the flag as one byte at offset 16. initDeviceValues clears the same byte through an
	/// sbyte write, so a fresh device reads false here.
	/// </summary>
	internal static unsafe void setCounterFirst(InterfaceDemo.DemoDevice* device, [MarshalAs(UnmanagedType.U1)] bool counterFirst)
	{
		*(bool*)((byte*)device + 16) = counterFirst;
	}

	/// <summary>
	/// The four buffered setters write the stored totals at 200, 208, 216 and 224. Both
	/// constructors zero these totals, and initDeviceValues copies them back into the live fields.
	/// </summary>
	internal static unsafe void setBufferedDist(InterfaceDemo.DemoDevice* device, double dist)
	{
		*(double*)((byte*)device + 200) = dist;
	}

	/// <summary>
	/// The stored time at 208 decides whether initDeviceValues carries the totals over. For
	/// example, after setBufferedTime(device, 12.5) a later direct initDeviceValues call copies
	/// 12.5 into offset 176, along with the other three totals.
	/// </summary>
	internal static unsafe void setBufferedTime(InterfaceDemo.DemoDevice* device, double time)
	{
		*(double*)((byte*)device + 208) = time;
	}

	/// <summary>
	/// Stored energy at 216, which initDeviceValues copies to offset 96 when the stored time is
	/// positive.
	/// </summary>
	internal static unsafe void setBufferedEnergy(InterfaceDemo.DemoDevice* device, double energy)
	{
		*(double*)((byte*)device + 216) = energy;
	}

	/// <summary>
	/// Stored strokes at 224, which initDeviceValues copies to offset 160 when the stored time is
	/// positive.
	/// </summary>
	internal static unsafe void setBufferedStrokes(InterfaceDemo.DemoDevice* device, double strokes)
	{
		*(double*)((byte*)device + 224) = strokes;
	}

	/// <summary>
	/// Writes offset 192, which initDeviceValues resets to 90 rather than 0.
	/// </summary>
	internal static unsafe void setRPM(InterfaceDemo.DemoDevice* device, double rpm)
	{
		*(double*)((byte*)device + 192) = rpm;
	}

	/// <summary>
	/// Ignores all its arguments and changes no state. demo_keyUp and demo_setCockpitFeedback do
	/// the same.
	/// </summary>
	internal static unsafe void demo_keyDown(InterfaceDemo* demo, int handle, int key)
	{
	}

	internal static unsafe void demo_keyUp(InterfaceDemo* demo, int handle, int key)
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_isKeyPressed(InterfaceDemo* demo, int handle, int key)
	{
		// No key is ever reported as pressed, because demo_keyDown records nothing.
		return false;
	}

	internal static unsafe void demo_setCockpitFeedback(InterfaceDemo* demo, int Handle, [MarshalAs(UnmanagedType.U1)] bool standby)
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_getCockpitFeedback(InterfaceDemo* demo, int Handle)
	{
		// Always false; demo_setCockpitFeedback stores nothing for this to read.
		return false;
	}

	internal static unsafe void cbq()
	{
		// Registers cbr to run at process exit. cbr has an empty body, so the registration has no
		// visible effect.
		_atexit_m(&cbr);
	}

	internal static void cbr()
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_cockpit_requestProtocol(InterfaceDemo* demo, sbyte* filename)
	{
		// Walks the zero-terminated filename to find its length, then builds a string from it at
		// offset 40 of the demo object.
		sbyte* p;
		int len;

		p = filename;
		// Checking the first byte before the do-while keeps an empty name at length 0. Without the
		// check, the loop would step past the terminator before testing it.
		if (*filename != 0)
		{
			do
			{
				p = p+1;
			} while (*p != 0);
		}
		// The length is the pointer difference. For "ab", p stops on the terminator two bytes in,
		// so len is 2. filename must be non-null and zero-terminated.
		len = (int)(p - filename);
		// The string is constructed in place at demo+40 with the explicit length, so it does not
		// scan for the terminator again. The method reports true whatever the name is.
		std.basic_string_char.basic_string((std.string_char*)((byte*)demo + 40), filename, (uint)len);
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_cockpit_requestSimpleProtocol(InterfaceDemo* demo, sbyte* filename)
	{
		// Accepts any filename, including null, since the argument is never read.
		return true;
	}

	internal static unsafe int demo_init(InterfaceDemo* demo)
	{
		// Reports 0 without touching the demo object.
		return 0;
	}

	internal static unsafe int demo_getVersion(InterfaceDemo* demo)
	{
		// Fixed version number, independent of the object.
		return 5;
	}

	internal static unsafe int demo_bindMulti(InterfaceDemo* demo, int Port, [MarshalAs(UnmanagedType.U1)] bool biOnlyComTest)
	{
		// Opens nothing on the port and reports 0. demo_unbindMulti matches this.
		return 0;
	}

	internal static unsafe sbyte* demo_name(InterfaceDemo* demo, int Handle)
	{
		// Returns a null pointer for every handle, so callers must check before reading a name.
		return null;
	}

	internal static unsafe int demo_getId(InterfaceDemo* demo, int index)
	{
		// Both id and handle lookups return 0 for any argument.
		return 0;
	}

	internal static unsafe int demo_getHandle(InterfaceDemo* demo, int Port, int GeraeteID)
	{
		return 0;
	}

	internal static unsafe void demo_reset(InterfaceDemo* demo, int Handle)
	{
		// resetDevice runs between lockMutex and unlockMutex so the device list is not changed while it is being
		// processed.
		lockMutex((InterfaceBase*)demo);
		// Handle is passed to resetDevice unchanged.
		resetDevice(demo, Handle);
		unlockMutex((InterfaceBase*)demo);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_getErrorState(InterfaceDemo* demo, int Handle)
	{
		// Always reports no error, consistent with demo_clearErrorState doing nothing.
		return false;
	}

	internal static unsafe int demo_unbindMulti(InterfaceDemo* demo, int Port, [MarshalAs(UnmanagedType.U1)] bool biOnlyComTest)
	{
		return 0;
	}

	internal static unsafe void demo_GeraeteBelegung(InterfaceDemo* demo, int Handle, int Port, int TasterInfos)
	{
	}

	internal static unsafe void demo_clearErrorState(InterfaceDemo* demo, int Handle)
	{
	}

	/// <summary>
	/// Locks the demo object before reading its device list and unlocks afterwards.
	/// </summary>
	internal static unsafe int demo_deviceCount(InterfaceDemo* demo)
	{
		int result;

		lockMutex((InterfaceBase*)demo);
		// Device count comes from the byte span between the begin and end pointers stored at
		// offsets 20 and 24, divided by 232. For example, a span of 696 bytes means 3 devices. It
		// is read between lockMutex and unlockMutex so the pointers cannot move mid-read.
		result = (*(int*)((byte*)demo + 24) - *(int*)((byte*)demo + 20)) / 232;
		unlockMutex((InterfaceBase*)demo);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_getWerte2(InterfaceDemo* demo, int Handle, bool* Button1, bool* Button2, bool* Button3, bool* Button4, bool* Button5, bool* Button6, int* source)
	{
		// Returns false without writing through any of the seven out pointers, so their targets
		// keep whatever the caller put there.
		return false;
	}

	internal static unsafe TypeKursDaten demo_getWerte3(InterfaceDemo* demo, int Handle)
	{
		// Reports no course data for every handle.
		return TypeKursDaten.TKD_NONE;
	}

	internal static unsafe int demo_getWattUndPulsLength(InterfaceDemo* demo, int Handle)
	{
		// The watt-and-pulse calls all report 0 bytes and leave the buffers untouched.
		return 0;
	}

	internal static unsafe int demo_getWattUndPulsMulti(InterfaceDemo* demo, int Handle, byte* Buffer, int maxDataLen)
	{
		return 0;
	}

	internal static unsafe int demo_updateWattUndPuls(InterfaceDemo* demo, int Handle, byte* Buffer, int DataLen)
	{
		return 0;
	}

	internal static unsafe int demo_getWattUndPulsMultiDatei(InterfaceDemo* demo, int Handle, sbyte* psDatei, sbyte* Buffer, int maxDataLen)
	{
		return 0;
	}

	internal static unsafe int demo_getWattUndPulsMultiDateiNachricht(InterfaceDemo* demo, int Handle, sbyte* psDatei, sbyte* Buffer, int DataLen)
	{
		return 0;
	}

	internal static unsafe double demo_getHRMReconnectInterval(InterfaceDemo* demo)
	{
		// Fixed interval of 0.1, independent of the object.
		return 0.1;
	}

	internal static unsafe int demo_sendKVData(InterfaceDemo* demo, int Handle, int iFunktion, int iParam)
	{
		// Only function code 2 is acknowledged. For example, iFunktion 2 returns 1, and 0 or 3
		// returns 0. iParam is ignored.
		return iFunktion == 2 ? 1 : 0;
	}

	internal static unsafe void demo_stopTest(InterfaceDemo* demo, int handle, [MarshalAs(UnmanagedType.U1)] bool stopped)
	{
		lockMutex((InterfaceBase*)demo);
		// The device is looked up inside the lockMutex/unlockMutex bracket, so the list cannot change between
		// lookup and write.
		InterfaceDemo.DemoDevice* device;

		// getDeviceByHandle's result is used directly, so handle must belong to this demo object.
		device = getDeviceByHandle(demo, handle);
		// Only records whose leading byte is non-zero are changed. The constructors set that byte
		// to 1 for a valid device and 0 for one built as invalid.
		if (*(byte*)device != 0)
		{
			*(bool*)((byte*)device + 185) = stopped;
			// Offset 185 is the byte that initDeviceValues sets to 1. When the test is resumed
			// (stopped false), the current GetTickCount millisecond count is stamped into demo+36.
			if ( !stopped)
			{
				*(int*)((byte*)demo + 36) = (int)GetTickCount();
			}
		}
		unlockMutex((InterfaceBase*)demo);
	}

	/// <summary>
	/// Resets a device as valid: counters at 4, 8 and 12 and the stored totals at 200 to 224 go to
	/// 0, the leading validity byte is set to 1, then initDeviceValues restores the live defaults.
	/// </summary>
	internal static unsafe InterfaceDemo.DemoDevice* constructDemoDevice(InterfaceDemo.DemoDevice* device)
	{
		*(int*)((byte*)device + 4) = 0;
		*(int*)((byte*)device + 12) = 0;
		*(int*)((byte*)device + 8) = 0;
		*(double*)((byte*)device + 200) = 0d;
		*(double*)((byte*)device + 208) = 0d;
		*(double*)((byte*)device + 216) = 0d;
		*(double*)((byte*)device + 224) = 0d;
		*(sbyte*)device = 1;
		// Zeroing 200 to 224 before this call means initDeviceValues sees a stored time of 0 and
		// skips its copy step.
		initDeviceValues(device);
		return device;
	}

	/// <summary>
	/// Same zeroing as the first overload. Here the leading byte is 0 when invalid is true and 1
	/// otherwise, and demo_stopTest skips a record whose leading byte is 0.
	/// </summary>
	internal static unsafe InterfaceDemo.DemoDevice* constructDemoDevice(InterfaceDemo.DemoDevice* device, [MarshalAs(UnmanagedType.U1)] bool invalid)
	{
		*(sbyte*)device = (sbyte)(!invalid ? 1 : 0);
		*(int*)((byte*)device + 4) = 0;
		*(int*)((byte*)device + 12) = 0;
		*(int*)((byte*)device + 8) = 0;
		*(double*)((byte*)device + 200) = 0d;
		*(double*)((byte*)device + 208) = 0d;
		*(double*)((byte*)device + 216) = 0d;
		*(double*)((byte*)device + 224) = 0d;
		// Runs after the leading byte is set, so the record's validity is already fixed when the
		// defaults are applied.
		initDeviceValues(device);
		return device;
	}

	/// <summary>
	/// Clears the twenty live doubles from 24 to 176 in steps of 8 and sets 192 to 90. It clears
	/// bytes 16 and 184 and sets 185 to 1, so a fresh device starts with the byte demo_stopTest
	/// writes already true. Offsets 0 to 12 and the stored totals are not touched.
	/// </summary>
	internal static unsafe void initDeviceValues(InterfaceDemo.DemoDevice* device)
	{
		*(double*)((byte*)device + 24) = 0d;
		*(double*)((byte*)device + 32) = 0d;
		*(double*)((byte*)device + 40) = 0d;
		*(double*)((byte*)device + 48) = 0d;
		*(double*)((byte*)device + 56) = 0d;
		*(double*)((byte*)device + 64) = 0d;
		*(double*)((byte*)device + 72) = 0d;
		*(double*)((byte*)device + 80) = 0d;
		*(double*)((byte*)device + 88) = 0d;
		*(double*)((byte*)device + 96) = 0d;
		*(double*)((byte*)device + 104) = 0d;
		*(double*)((byte*)device + 112) = 0d;
		*(double*)((byte*)device + 120) = 0d;
		*(double*)((byte*)device + 128) = 0d;
		*(double*)((byte*)device + 136) = 0d;
		*(double*)((byte*)device + 144) = 0d;
		*(double*)((byte*)device + 152) = 0d;
		*(double*)((byte*)device + 160) = 0d;
		*(double*)((byte*)device + 168) = 0d;
		*(double*)((byte*)device + 176) = 0d;
		*(double*)((byte*)device + 192) = 90d;
		*(sbyte*)((byte*)device + 16) = 0;
		*(sbyte*)((byte*)device + 185) = 1;
		*(sbyte*)((byte*)device + 184) = 0;
		// Carries stored totals (distance, energy, strokes, time) into the live fields only when
		// the stored time at 208 is positive. When reached from either constructDemoDevice overload, 208 has just been
		// zeroed, so the copy happens only if initDeviceValues is called on its own after a time was stored.
		if (*(double*)((byte*)device + 208) > 0d)
		{
			*(double*)((byte*)device + 56) = *(double*)((byte*)device + 200);
			*(double*)((byte*)device + 96) = *(double*)((byte*)device + 216);
			*(double*)((byte*)device + 160) = *(double*)((byte*)device + 224);
			*(double*)((byte*)device + 176) = *(double*)((byte*)device + 208);
		}
	}

	/// <summary>
	/// All three pointers at 0 means an empty vector: vectorSize and vectorCapacity both return 0
	/// and vectorInside is false for every pointer.
	/// </summary>
	internal static unsafe std.vector_DemoDevice* constructVector(std.vector_DemoDevice* self)
	{
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
		// Returns self so construction can be chained.
		return self;
	}

	internal static unsafe void destroyVector(std.vector_DemoDevice* self)
	{
		// Elements are released via orphanAll and the block is deleted only when begin is non-null. All
		// three pointers are then zeroed in either case, so calling this twice does nothing more.
		if (*(int*)self != 0)
		{
			// orphanAll runs before delete, while the block is still allocated.
			orphanAll((std._Container_base0*)self);
			delete((void*)*(int*)self);
		}
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
	}

	internal static unsafe std.vector_DemoDevice_iterator* vectorBegin(std.vector_DemoDevice* self, std.vector_DemoDevice_iterator* iterator)
	{
		*(int*)iterator = *(int*)self;
		// Copies only the begin pointer; the iterator is not linked to the vector in any other
		// way.
		return iterator;
	}

	internal static unsafe uint vectorSize(std.vector_DemoDevice* self)
	{
		// Same element-count rule as demo_deviceCount: (end - begin) / 232, with begin at offset 0 and end at
		// offset 4.
		return (uint)((*(int*)((byte*)self + 4) - *(int*)self) / 232);
	}

	internal static unsafe InterfaceDemo.DemoDevice* vectorAt(std.vector_DemoDevice* self, uint _Pos)
	{
		// Address of element _Pos is begin + _Pos * 232. There is no bounds check, so _Pos must be
		// below vectorSize.
		return (InterfaceDemo.DemoDevice*)((int)(_Pos * 232u) + *(int*)self);
	}

	internal static unsafe void cdz(std.vector_DemoDevice* self, InterfaceDemo.DemoDevice* _First, InterfaceDemo.DemoDevice* _Last)
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool vectorInside(std.vector_DemoDevice* self, InterfaceDemo.DemoDevice* _Ptr)
	{
		// True only when begin <= _Ptr < end under unsigned comparison. With begin 1000 and end
		// 1464, pointer 1232 is inside and 1464 is not.
		return !((uint)_Ptr >= (uint)*(int*)((byte*)self + 4)) && !((uint)*(int*)self > (uint)_Ptr);
	}

	internal static unsafe void tidyVector(std.vector_DemoDevice* self)
	{
		// Same teardown as destroyVector: free only a non-null buffer, then always reset begin, end and
		// capacity to 0.
		if (*(int*)self != 0)
		{
			orphanAll((std._Container_base0*)self);
			delete((void*)*(int*)self);
		}
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
	}

	internal static unsafe void ced(std.vector_DemoDevice* b, InterfaceDemo.DemoDevice* c, InterfaceDemo.DemoDevice* d)
	{
	}

	/// <summary>
	/// Zeroes the same three words as constructVector; _Al is not read.
	/// </summary>
	internal static unsafe std.vector_val_DemoDevice* constructVectorVal(std.vector_val_DemoDevice* self, std.allocator_DemoDevice* _Al)
	{
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
		return self;
	}

	internal static unsafe void destroyVectorVal(std.vector_val_DemoDevice* self)
	{
	}

	internal static unsafe std.allocator_DemoDevice* constructAllocator(std.allocator_DemoDevice* self)
	{
		// Holds no state, so both allocator constructors return self unchanged.
		return self;
	}

	[SpecialName]
	internal static unsafe std.allocator_DemoDevice* constructAllocator(std.allocator_DemoDevice* self, std.allocator_DemoDevice* other)
	{
		return self;
	}

	internal static unsafe std.vector_DemoDevice_iterator* constructIterator(std.vector_DemoDevice_iterator* self, InterfaceDemo.DemoDevice* _Parg, std._Container_base0* _Pvector)
	{
		*(int*)self = (int)_Parg;
		return self;
	}

	internal static unsafe std.vector_DemoDevice_iterator* iteratorAdd(std.vector_DemoDevice_iterator* self, int _Off)
	{
		*(int*)self = *(int*)self + _Off * 232;
		return self;
	}

	internal static unsafe uint vectorCapacity(std.vector_DemoDevice* self)
	{
		// Capacity uses the third pointer at offset 8 in place of end, so it is always at least
		// vectorSize for a consistent vector.
		return (uint)((*(int*)((byte*)self + 8) - *(int*)self) / 232);
	}

	internal static unsafe uint vectorMaxSize(std.vector_DemoDevice* self)
	{
		// Fixed cap, the same value allocatorMaxSize returns and vectorGrowTo tests against.
		return 18512790u;
	}

	internal static unsafe uint vectorGrowTo(std.vector_DemoDevice* self, uint _Count)
	{
		uint capacity;
		uint half;
		uint grown;

		// New capacity is the current capacity plus half of it, but never less than _Count.
		capacity = (uint)((*(int*)((byte*)self + 8) - *(int*)self) / 232);
		half = capacity >> 1;
		// Testing cap - half < capacity avoids computing half + capacity, which could pass the
		// cap. When growth would exceed the cap, grown becomes 0 and _Count wins.
		if (18512790u - half < capacity)
		{
			grown = 0;
		}
		else
		{
			grown = half + capacity;
		}
		uint result = grown;
		// For example, capacity 10 gives half 5 and grown 15. A _Count of 12 returns 15, and a
		// _Count of 20 returns 20. With capacity 0, grown is 0, so the result is exactly _Count.
		if (grown < _Count)
		{
			result = _Count;
		}
		return result;
	}

	internal static unsafe void deallocate(std.allocator_DemoDevice* self, InterfaceDemo.DemoDevice* _Ptr, uint count)
	{
		// count is not used; the whole block at _Ptr is released in one delete.
		delete((void*)_Ptr);
	}

	internal static unsafe std.vector_DemoDevice_const_iterator* constructIterator(std.vector_DemoDevice_const_iterator* self, InterfaceDemo.DemoDevice* _Parg, std._Container_base0* _Pvector)
	{
		*(int*)self = (int)_Parg;
		return self;
	}

	internal static unsafe std.vector_DemoDevice_const_iterator* iteratorAdd(std.vector_DemoDevice_const_iterator* self, int _Off)
	{
		*(int*)self = *(int*)self + _Off * 232;
		return self;
	}

	internal static unsafe InterfaceDemo.DemoDevice* allocate(std.allocator_DemoDevice* self, uint _Count)
	{
		// Forwards the element count to allocateDemoDevices with a second argument of 0.
		return allocateDemoDevices(_Count, 0u);
	}

	internal static unsafe uint allocatorMaxSize(std.allocator_DemoDevice* self)
	{
		return 18512790u;
	}

	internal static unsafe InterfaceDemo.DemoDevice* cet(InterfaceDemo.DemoDevice* _Val)
	{
		return _Val;
	}

	internal static unsafe void destroyRange(InterfaceDemo.DemoDevice* _First, InterfaceDemo.DemoDevice* _Last, std.allocator_DemoDevice* _Al)
	{
	}

	internal static unsafe InterfaceDemo.DemoDevice* vectorUmove(std.vector_DemoDevice* self, InterfaceDemo.DemoDevice* _First, InterfaceDemo.DemoDevice* _Last, InterfaceDemo.DemoDevice* _Ptr)
	{
		std._Nonscalar_ptr_iterator_tag tag =  default(std._Nonscalar_ptr_iterator_tag);
		// Copies the records [_First, _Last) into raw memory at _Ptr. The allocator passed is the
		// one viewed at offset 12 of the vector, right after its three pointers.
		return uninitializedCopy(_First, _Last, _Ptr, (std.allocator_DemoDevice*)((byte*)self + 12), 0, tag);
	}

	internal static unsafe InterfaceDemo.DemoDevice* cfb(InterfaceDemo.DemoDevice* _Arg)
	{
		return _Arg;
	}

	internal static unsafe InterfaceDemo.DemoDevice* cfd(InterfaceDemo.DemoDevice* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std._Nonscalar_ptr_iterator_tag iteratorCategory(InterfaceDemo.DemoDevice* first, InterfaceDemo.DemoDevice* last)
	{
		return default(std._Nonscalar_ptr_iterator_tag);
	}

	internal static unsafe void destroyRange(InterfaceDemo.DemoDevice* _First, InterfaceDemo.DemoDevice* _Last, std.allocator_DemoDevice* _Al, std._Nonscalar_ptr_iterator_tag tag)
	{
	}

	internal static unsafe InterfaceDemo.DemoDevice* uninitializedCopy(InterfaceDemo.DemoDevice* _First, InterfaceDemo.DemoDevice* _Last, InterfaceDemo.DemoDevice* _Dest, std.allocator_DemoDevice* _Al)
	{
		std._Nonscalar_ptr_iterator_tag tag =  default(std._Nonscalar_ptr_iterator_tag);
		// Supplies a default iterator tag and 0, then forwards to the six-argument overload.
		return uninitializedCopy(_First, _Last, _Dest, _Al, 0, tag);
	}

	internal static unsafe InterfaceDemo.DemoDevice* cfh(InterfaceDemo.DemoDevice* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void cfi(std.allocator_DemoDevice* _Alval, InterfaceDemo.DemoDevice* _Pdest)
	{
	}

	internal static unsafe InterfaceDemo.DemoDevice* cfj(InterfaceDemo.DemoDevice* device)
	{
		// Returns null whatever record is passed in.
		return null;
	}

	internal static unsafe void cfl(std.allocator_DemoDevice* self, InterfaceDemo.DemoDevice* _Ptr)
	{
	}

	internal static unsafe void cfn(InterfaceDemo.DemoDevice* _Ptr)
	{
	}

	internal static unsafe void* deleteDemoDevice(InterfaceDemo.DemoDevice* device, uint flags)
	{
		// Frees the record only when bit 0 of flags is set. For example, flags 1 or 3 free it, and
		// 0 or 2 do not.
		if ((flags & 1u) != 0u)
		{
			delete((void*)device);
		}
		// The same pointer value is returned in both cases.
		return (void*)device;
	}

	internal static unsafe InterfaceDemo.DemoDevice* cfp(InterfaceDemo.DemoDevice* _Arg)
	{
		return _Arg;
	}

	internal static unsafe long time(long* _Time)
	{
		// Forwards to _time64 and returns its 64-bit seconds value.
		return _time64(_Time);
	}

	internal static unsafe double cfy(InterfaceErgo* ergo)
	{
		lockMutex((InterfaceBase*)ergo);
		// Each InterfaceErgo wrapper passes the driver handle stored at offset 8 and brackets the
		// driver call with lockMutex/unlockMutex, so calls from several threads reach the driver one at a time.
		double result = bve(*(int*)((byte*)ergo + 8));
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool cgb(InterfaceErgo* ergo)
	{
		lockMutex((InterfaceBase*)ergo);
		// Same lock, forward and unlock pattern as cfy, with a bool result from bvh.
		bool result = bvh(*(int*)((byte*)ergo + 8));
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe void ergo_exit(InterfaceErgo* ergo)
	{
		// This call is made without the lockMutex/unlockMutex bracket, unlike the locked wrappers.
		nativeErgoExit(*(int*)((byte*)ergo + 8));
	}

	internal static unsafe int cgd(InterfaceErgo* ergo)
	{
		lockMutex((InterfaceBase*)ergo);
		int result = bvj(*(int*)((byte*)ergo + 8));
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe sbyte* cge(InterfaceErgo* ergo)
	{
		lockMutex((InterfaceBase*)ergo);
		sbyte* result = bvk(*(int*)((byte*)ergo + 8));
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe int cgf(InterfaceErgo* ergo)
	{
		lockMutex((InterfaceBase*)ergo);
		int result = bvm(*(int*)((byte*)ergo + 8));
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe sbyte* ergo_getTrainerString(InterfaceErgo* ergo, int index, TrainerStringInfoType iTSIT_InfoNr)
	{
		lockMutex((InterfaceBase*)ergo);
		// Looks the trainer up by list position. The ById variant below takes a device id instead;
		// both forward iTSIT_InfoNr unchanged.
		sbyte* result = nativeErgoGetTrainerString(*(int*)((byte*)ergo + 8), index, iTSIT_InfoNr);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe sbyte* ergo_getTrainerStringById(InterfaceErgo* ergo, int GeraeteID, TrainerStringInfoType iTSIT_InfoNr)
	{
		lockMutex((InterfaceBase*)ergo);
		sbyte* result = nativeErgoGetTrainerStringById(*(int*)((byte*)ergo + 8), GeraeteID, iTSIT_InfoNr);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe double ergo_getTrainerInfo(InterfaceErgo* ergo, int index, TrainerInfoType iTIT_InfoNr)
	{
		lockMutex((InterfaceBase*)ergo);
		// The index and ById pair for numeric trainer info follow the same split as the string
		// pair above.
		double result = nativeErgoGetTrainerInfo(*(int*)((byte*)ergo + 8), index, iTIT_InfoNr);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe double ergo_getTrainerInfoById(InterfaceErgo* ergo, int GeraeteID, TrainerInfoType iTIT_InfoNr)
	{
		lockMutex((InterfaceBase*)ergo);
		double result = nativeErgoGetTrainerInfoById(*(int*)((byte*)ergo + 8), GeraeteID, iTIT_InfoNr);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe void ergo_abortCheckBTDevice(InterfaceErgo* ergo)
	{
		// Called without the lockMutex/unlockMutex bracket, the same as ergo_exit.
		nativeErgoAbortCheckBTDevice(*(int*)((byte*)ergo + 8));
	}

	internal static unsafe int ergo_bindMulti(InterfaceErgo* ergo, int Port, [MarshalAs(UnmanagedType.U1)] bool biOnlyComTest)
	{
		lockMutex((InterfaceBase*)ergo);
		// Port and the COM-test flag go to the driver unchanged, and so does the driver's result
		// code. ergo_unbindMulti mirrors this.
		int result = nativeErgoBindMulti(*(int*)((byte*)ergo + 8), Port, biOnlyComTest);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe int ergo_checkBTDevice(InterfaceErgo* ergo, long btAddr, [MarshalAs(UnmanagedType.U1)] bool isSmart)
	{
		lockMutex((InterfaceBase*)ergo);
		// btAddr keeps its full 64 bits on the way through to the driver.
		int result = nativeErgoCheckBTDevice(*(int*)((byte*)ergo + 8), btAddr, isSmart);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe sbyte* ergo_name(InterfaceErgo* ergo, int Handle)
	{
		lockMutex((InterfaceBase*)ergo);
		sbyte* result = nativeErgoName(*(int*)((byte*)ergo + 8), Handle);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool cgq(InterfaceErgo* ergo, int Handle)
	{
		lockMutex((InterfaceBase*)ergo);
		bool result = bvo(*(int*)((byte*)ergo + 8), Handle);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe void ergo_keyDown(InterfaceErgo* ergo, int handle, int key)
	{
		lockMutex((InterfaceBase*)ergo);
		// Key events go through the lock just like queries, so keyDown, keyUp and isKeyPressed
		// never overlap on one ergo object.
		nativeErgoKeyDown(*(int*)((byte*)ergo + 8), handle, key);
		unlockMutex((InterfaceBase*)ergo);
	}

	internal static unsafe void ergo_keyUp(InterfaceErgo* ergo, int handle, int key)
	{
		lockMutex((InterfaceBase*)ergo);
		nativeErgoKeyUp(*(int*)((byte*)ergo + 8), handle, key);
		unlockMutex((InterfaceBase*)ergo);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ergo_isKeyPressed(InterfaceErgo* ergo, int handle, int key)
	{
		lockMutex((InterfaceBase*)ergo);
		bool result = nativeErgoIsKeyPressed(*(int*)((byte*)ergo + 8), handle, key);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe int ergo_getId(InterfaceErgo* ergo, int index)
	{
		lockMutex((InterfaceBase*)ergo);
		int result = nativeErgoGetId(*(int*)((byte*)ergo + 8), index);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe int ergo_getBTHandle(InterfaceErgo* ergo, long btAddr, int GeraeteID, [MarshalAs(UnmanagedType.U1)] bool isSmart)
	{
		lockMutex((InterfaceBase*)ergo);
		int result = nativeErgoGetBTHandle(*(int*)((byte*)ergo + 8), btAddr, GeraeteID, isSmart);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe int ergo_getHandle(InterfaceErgo* ergo, int Port, int GeraeteID)
	{
		lockMutex((InterfaceBase*)ergo);
		int result = nativeErgoGetHandle(*(int*)((byte*)ergo + 8), Port, GeraeteID);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe void ergo_reset(InterfaceErgo* ergo, int Handle)
	{
		lockMutex((InterfaceBase*)ergo);
		nativeErgoReset(*(int*)((byte*)ergo + 8), Handle);
		unlockMutex((InterfaceBase*)ergo);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ergo_getErrorState(InterfaceErgo* ergo, int Handle)
	{
		lockMutex((InterfaceBase*)ergo);
		bool result = nativeErgoGetErrorState(*(int*)((byte*)ergo + 8), Handle);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe int ergo_unbindMulti(InterfaceErgo* ergo, int Port, [MarshalAs(UnmanagedType.U1)] bool biOnlyComTest)
	{
		lockMutex((InterfaceBase*)ergo);
		int result = nativeErgoUnbindMulti(*(int*)((byte*)ergo + 8), Port, biOnlyComTest);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe void ergo_GeraeteBelegung(InterfaceErgo* ergo, int Handle, int Port, int TasterInfos)
	{
		lockMutex((InterfaceBase*)ergo);
		nativeErgoGeraeteBelegung(*(int*)((byte*)ergo + 8), Handle, Port, TasterInfos);
		unlockMutex((InterfaceBase*)ergo);
	}

	internal static unsafe void ergo_clearErrorState(InterfaceErgo* ergo, int Handle)
	{
		lockMutex((InterfaceBase*)ergo);
		nativeErgoClearErrorState(*(int*)((byte*)ergo + 8), Handle);
		unlockMutex((InterfaceBase*)ergo);
	}

	internal static unsafe void ergo_setCockpitFeedback(InterfaceErgo* ergo, int Handle, [MarshalAs(UnmanagedType.U1)] bool standby)
	{
		lockMutex((InterfaceBase*)ergo);
		nativeErgoSetCockpitFeedback(*(int*)((byte*)ergo + 8), Handle, standby);
		unlockMutex((InterfaceBase*)ergo);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ergo_getCockpitFeedback(InterfaceErgo* ergo, int Handle)
	{
		lockMutex((InterfaceBase*)ergo);
		bool result = nativeErgoGetCockpitFeedback(*(int*)((byte*)ergo + 8), Handle);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe int ergo_deviceCount(InterfaceErgo* ergo)
	{
		lockMutex((InterfaceBase*)ergo);
		// The count comes from the driver rather than from the demo vector layout.
		int result = nativeErgoDeviceCount(*(int*)((byte*)ergo + 8));
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe int chf(InterfaceErgo* ergo, int Index)
	{
		lockMutex((InterfaceBase*)ergo);
		int result = bwh(*(int*)((byte*)ergo + 8), Index);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe void chg(InterfaceErgo* ergo)
	{
		// Called without the lockMutex/unlockMutex bracket.
		bwi(*(int*)((byte*)ergo + 8));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ergo_getWerte2(InterfaceErgo* ergo, int Handle, bool* Button1, bool* Button2, bool* Button3, bool* Button4, bool* Button5, bool* Button6, int* source)
	{
		// The button state goes straight through without the lockMutex/unlockMutex bracket; the six flags and
		// source are written through the caller's pointers, which must be valid.
		return nativeErgoGetWerte2(*(int*)((byte*)ergo + 8), Handle, Button1, Button2, Button3, Button4, Button5, Button6, source);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool chi(InterfaceErgo* ergo, int Handle, int* keys, int* wheel, int* panels, ref bool isNew)
	{
		// Unlocked like ergo_getWerte2. isNew is passed by ref, so bwm may set it, and keys, wheel
		// and panels must point to writable ints.
		return bwm(*(int*)((byte*)ergo + 8), Handle, keys, wheel, panels, ref isNew);
	}

	internal static unsafe int ergo_getHandleInfo(InterfaceErgo* ergo, int Handle, GeraeteHandleInfoType iTGH_InfoNr)
	{
		lockMutex((InterfaceBase*)ergo);
		// iTGH_InfoNr selects which handle property the driver returns.
		int result = nativeErgoGetHandleInfo(*(int*)((byte*)ergo + 8), Handle, iTGH_InfoNr);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool chk(InterfaceErgo* ergo, int Handle, TrainingsDataType iTDG_InfoNr)
	{
		lockMutex((InterfaceBase*)ergo);
		bool result = bwq(*(int*)((byte*)ergo + 8), Handle, iTDG_InfoNr);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static unsafe double ergo_getTrainingsData(InterfaceErgo* ergo, int Handle, TrainingsDataType iTDG_InfoNr)
	{
		lockMutex((InterfaceBase*)ergo);
		// The read path is serialized with ergo_setTrainingsData below, so a read does not overlap
		// a write on the same ergo object.
		double result = nativeErgoGetTrainingsData(*(int*)((byte*)ergo + 8), Handle, iTDG_InfoNr);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool chm(InterfaceErgo* ergo, int Handle, TrainingsSetDataType iTGS_InfoNr)
	{
		lockMutex((InterfaceBase*)ergo);
		bool result = bws(*(int*)((byte*)ergo + 8), Handle, iTGS_InfoNr);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ergo_setTrainingsData(InterfaceErgo* ergo, int Handle, TrainingsSetDataType iTGS_InfoNr, double dWert)
	{
		lockMutex((InterfaceBase*)ergo);
		// dWert goes to the driver unchanged, and its bool result is returned as is.
		bool result = nativeErgoSetTrainingsData(*(int*)((byte*)ergo + 8), Handle, iTGS_InfoNr, dWert);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}
}
