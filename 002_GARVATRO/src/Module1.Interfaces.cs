using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GARVATRO.Device;

internal partial class Module1
{
	internal static unsafe void updateRPM(InterfaceDemo.DemoDevice* device, double value)
	{
		*(double*)((byte*)device + 144) = value;
	}

	internal static unsafe void updateCurrentSpeed(InterfaceDemo.DemoDevice* device, double value)
	{
		*(double*)((byte*)device + 152) = value;
	}

	internal static unsafe void updateStrokes(InterfaceDemo.DemoDevice* device, double value)
	{
		*(double*)((byte*)device + 160) = value;
	}

	internal static unsafe void updateSPM(InterfaceDemo.DemoDevice* device, double value)
	{
		*(double*)((byte*)device + 168) = value;
	}

	internal static unsafe void updateZeit(InterfaceDemo.DemoDevice* device, double value)
	{
		*(double*)((byte*)device + 176) = value;
	}

	internal static unsafe void setCounterFirst(InterfaceDemo.DemoDevice* device, [MarshalAs(UnmanagedType.U1)] bool counterFirst)
	{
		*(bool*)((byte*)device + 16) = counterFirst;
	}

	internal static unsafe void setBufferedDist(InterfaceDemo.DemoDevice* device, double dist)
	{
		*(double*)((byte*)device + 200) = dist;
	}

	internal static unsafe void setBufferedTime(InterfaceDemo.DemoDevice* device, double time)
	{
		*(double*)((byte*)device + 208) = time;
	}

	internal static unsafe void setBufferedEnergy(InterfaceDemo.DemoDevice* device, double energy)
	{
		*(double*)((byte*)device + 216) = energy;
	}

	internal static unsafe void setBufferedStrokes(InterfaceDemo.DemoDevice* device, double strokes)
	{
		*(double*)((byte*)device + 224) = strokes;
	}

	internal static unsafe void setRPM(InterfaceDemo.DemoDevice* device, double rpm)
	{
		*(double*)((byte*)device + 192) = rpm;
	}

	internal static unsafe void demo_keyDown(InterfaceDemo* b, int handle, int key)
	{
	}

	internal static unsafe void demo_keyUp(InterfaceDemo* b, int handle, int key)
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_isKeyPressed(InterfaceDemo* b, int handle, int key)
	{
		return false;
	}

	internal static unsafe void demo_setCockpitFeedback(InterfaceDemo* b, int Handle, [MarshalAs(UnmanagedType.U1)] bool standby)
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_getCockpitFeedback(InterfaceDemo* b, int Handle)
	{
		return false;
	}

	internal static unsafe void cbq()
	{
		// Registers cbr to run at process exit; cbr itself does nothing.
		_atexit_m(&cbr);
	}

	internal static void cbr()
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_cockpit_requestProtocol(InterfaceDemo* b, sbyte* filename)
	{
		sbyte* p;
		int len;

		p = filename;
		// Hand-rolled strlen: an empty name skips the loop and gives length 0, and the name is
		// still stored and true returned.
		if (*filename != 0)
		{
			do
			{
				p = p+1;
			} while (*p != 0);
		}
		len = (int)(p - filename);
		// The name is copied with its explicit length into the string member at offset 40 of the
		// interface.
		std.basic_string_char.basic_string((std.string_char*)((byte*)b + 40), filename, (uint)len);
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_cockpit_requestSimpleProtocol(InterfaceDemo* b, sbyte* filename)
	{
		return true;
	}

	internal static unsafe int demo_init(InterfaceDemo* b)
	{
		return 0;
	}

	internal static unsafe int demo_getVersion(InterfaceDemo* b)
	{
		// The demo always reports 5 here, independent of any device.
		return 5;
	}

	internal static unsafe int demo_bindMulti(InterfaceDemo* b, int Port, [MarshalAs(UnmanagedType.U1)] bool biOnlyComTest)
	{
		return 0;
	}

	internal static unsafe sbyte* demo_name(InterfaceDemo* b, int Handle)
	{
		return null;
	}

	internal static unsafe int demo_getId(InterfaceDemo* b, int index)
	{
		return 0;
	}

	internal static unsafe int demo_getHandle(InterfaceDemo* b, int Port, int GeraeteID)
	{
		return 0;
	}

	internal static unsafe void demo_reset(InterfaceDemo* b, int Handle)
	{
		// resetDevice runs between lockMutex and unlockMutex so the device list is not changed while it is being
		// processed.
		lockMutex((InterfaceBase*)b);
		resetDevice(b, Handle);
		unlockMutex((InterfaceBase*)b);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_getErrorState(InterfaceDemo* b, int Handle)
	{
		return false;
	}

	internal static unsafe int demo_unbindMulti(InterfaceDemo* b, int Port, [MarshalAs(UnmanagedType.U1)] bool biOnlyComTest)
	{
		return 0;
	}

	internal static unsafe void demo_GeraeteBelegung(InterfaceDemo* b, int Handle, int Port, int TasterInfos)
	{
	}

	internal static unsafe void demo_clearErrorState(InterfaceDemo* b, int Handle)
	{
	}

	internal static unsafe int demo_deviceCount(InterfaceDemo* b)
	{
		int result;

		lockMutex((InterfaceBase*)b);
		// Device count comes from the byte span between the begin and end pointers stored at
		// offsets 20 and 24, divided by 232. For example, a span of 696 bytes means 3 devices. It
		// is read between lockMutex and unlockMutex so the pointers cannot move mid-read.
		result = (*(int*)((byte*)b + 24) - *(int*)((byte*)b + 20)) / 232;
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool demo_getWerte2(InterfaceDemo* b, int Handle, bool* Button1, bool* Button2, bool* Button3, bool* Button4, bool* Button5, bool* Button6, int* source)
	{
		return false;
	}

	internal static unsafe TypeKursDaten demo_getWerte3(InterfaceDemo* b, int Handle)
	{
		return TypeKursDaten.TKD_NONE;
	}

	internal static unsafe int demo_getWattUndPulsLength(InterfaceDemo* b, int Handle)
	{
		return 0;
	}

	internal static unsafe int demo_getWattUndPulsMulti(InterfaceDemo* b, int Handle, byte* Buffer, int maxDataLen)
	{
		return 0;
	}

	internal static unsafe int demo_updateWattUndPuls(InterfaceDemo* b, int Handle, byte* Buffer, int DataLen)
	{
		return 0;
	}

	internal static unsafe int demo_getWattUndPulsMultiDatei(InterfaceDemo* b, int Handle, sbyte* psDatei, sbyte* Buffer, int maxDataLen)
	{
		return 0;
	}

	internal static unsafe int demo_getWattUndPulsMultiDateiNachricht(InterfaceDemo* b, int Handle, sbyte* psDatei, sbyte* Buffer, int DataLen)
	{
		return 0;
	}

	internal static unsafe double demo_getHRMReconnectInterval(InterfaceDemo* b)
	{
		// Fixed 0.1 returned for the demo, with no device state involved.
		return 0.1;
	}

	internal static unsafe int demo_sendKVData(InterfaceDemo* b, int Handle, int iFunktion, int iParam)
	{
		// The demo reports 1 only for function 2; every other function and parameter gives 0.
		return iFunktion == 2 ? 1 : 0;
	}

	internal static unsafe void demo_stopTest(InterfaceDemo* b, int handle, [MarshalAs(UnmanagedType.U1)] bool stopped)
	{
		lockMutex((InterfaceBase*)b);
		// The device is looked up inside the lockMutex/unlockMutex bracket, so the list cannot change between
		// lookup and write.
		InterfaceDemo.DemoDevice* device;

		device = getDeviceByHandle(b, handle);
		// Only devices whose leading validity byte is non-zero are updated; for an invalid device
		// the call changes nothing.
		if (*(byte*)device != 0)
		{
			*(bool*)((byte*)device + 185) = stopped;
			// On resume the current tick count is stored at offset 36 of the interface, so elapsed
			// time is measured from the restart, not from the first start.
			if ( !stopped)
			{
				*(int*)((byte*)b + 36) = (int)GetTickCount();
			}
		}
		unlockMutex((InterfaceBase*)b);
	}

	/// <summary>
	/// Resets a device as valid: counters at 4, 8 and 12 and the stored totals at 200 to 224 go to
	/// 0, the leading validity byte is set to 1, then initDeviceValues restores the live defaults.
	/// </summary>
	internal static unsafe InterfaceDemo.DemoDevice* constructDemoDevice(InterfaceDemo.DemoDevice* b)
	{
		*(int*)((byte*)b + 4) = 0;
		*(int*)((byte*)b + 12) = 0;
		*(int*)((byte*)b + 8) = 0;
		*(double*)((byte*)b + 200) = 0d;
		*(double*)((byte*)b + 208) = 0d;
		*(double*)((byte*)b + 216) = 0d;
		*(double*)((byte*)b + 224) = 0d;
		*(sbyte*)b = 1;
		initDeviceValues(b);
		return b;
	}

	internal static unsafe InterfaceDemo.DemoDevice* constructDemoDevice(InterfaceDemo.DemoDevice* b, [MarshalAs(UnmanagedType.U1)] bool invalid)
	{
		*(sbyte*)b = (sbyte)(!invalid ? 1 : 0);
		*(int*)((byte*)b + 4) = 0;
		*(int*)((byte*)b + 12) = 0;
		*(int*)((byte*)b + 8) = 0;
		*(double*)((byte*)b + 200) = 0d;
		*(double*)((byte*)b + 208) = 0d;
		*(double*)((byte*)b + 216) = 0d;
		*(double*)((byte*)b + 224) = 0d;
		initDeviceValues(b);
		return b;
	}

	internal static unsafe void initDeviceValues(InterfaceDemo.DemoDevice* b)
	{
		*(double*)((byte*)b + 24) = 0d;
		*(double*)((byte*)b + 32) = 0d;
		*(double*)((byte*)b + 40) = 0d;
		*(double*)((byte*)b + 48) = 0d;
		*(double*)((byte*)b + 56) = 0d;
		*(double*)((byte*)b + 64) = 0d;
		*(double*)((byte*)b + 72) = 0d;
		*(double*)((byte*)b + 80) = 0d;
		*(double*)((byte*)b + 88) = 0d;
		*(double*)((byte*)b + 96) = 0d;
		*(double*)((byte*)b + 104) = 0d;
		*(double*)((byte*)b + 112) = 0d;
		*(double*)((byte*)b + 120) = 0d;
		*(double*)((byte*)b + 128) = 0d;
		*(double*)((byte*)b + 136) = 0d;
		*(double*)((byte*)b + 144) = 0d;
		*(double*)((byte*)b + 152) = 0d;
		*(double*)((byte*)b + 160) = 0d;
		*(double*)((byte*)b + 168) = 0d;
		*(double*)((byte*)b + 176) = 0d;
		*(double*)((byte*)b + 192) = 90d;
		*(sbyte*)((byte*)b + 16) = 0;
		*(sbyte*)((byte*)b + 185) = 1;
		*(sbyte*)((byte*)b + 184) = 0;
		// Carries stored totals (distance, energy, strokes, time) into the live fields only when
		// the stored time at 208 is positive. When reached from either constructDemoDevice overload, 208 has just been
		// zeroed, so the copy happens only if initDeviceValues is called on its own after a time was stored.
		if (*(double*)((byte*)b + 208) > 0d)
		{
			*(double*)((byte*)b + 56) = *(double*)((byte*)b + 200);
			*(double*)((byte*)b + 96) = *(double*)((byte*)b + 216);
			*(double*)((byte*)b + 160) = *(double*)((byte*)b + 224);
			*(double*)((byte*)b + 176) = *(double*)((byte*)b + 208);
		}
	}

	internal static unsafe std.vector_DemoDevice* constructVector(std.vector_DemoDevice* b)
	{
		*(int*)b = 0;
		*(int*)((byte*)b + 4) = 0;
		*(int*)((byte*)b + 8) = 0;
		return b;
	}

	internal static unsafe void destroyVector(std.vector_DemoDevice* b)
	{
		// Elements are released via orphanAll and the block is deleted only when begin is non-null. All
		// three pointers are then zeroed in either case, so calling this twice does nothing more.
		if (*(int*)b != 0)
		{
			orphanAll((std._Container_base0*)b);
			delete((void*)*(int*)b);
		}
		*(int*)b = 0;
		*(int*)((byte*)b + 4) = 0;
		*(int*)((byte*)b + 8) = 0;
	}

	internal static unsafe std.vector_DemoDevice_iterator* vectorBegin(std.vector_DemoDevice* b, std.vector_DemoDevice_iterator* c)
	{
		*(int*)c = *(int*)b;
		return c;
	}

	internal static unsafe uint vectorSize(std.vector_DemoDevice* b)
	{
		// Same element-count rule as demo_deviceCount: (end - begin) / 232, with begin at offset 0 and end at
		// offset 4.
		return (uint)((*(int*)((byte*)b + 4) - *(int*)b) / 232);
	}

	internal static unsafe InterfaceDemo.DemoDevice* vectorAt(std.vector_DemoDevice* b, uint _Pos)
	{
		// Address of element _Pos is begin + _Pos * 232. There is no bounds check, so _Pos must be
		// below vectorSize.
		return (InterfaceDemo.DemoDevice*)((int)(_Pos * 232u) + *(int*)b);
	}

	internal static unsafe void cdz(std.vector_DemoDevice* b, InterfaceDemo.DemoDevice* _First, InterfaceDemo.DemoDevice* _Last)
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool vectorInside(std.vector_DemoDevice* b, InterfaceDemo.DemoDevice* _Ptr)
	{
		// True only for a pointer inside [begin, end). The end pointer itself counts as outside,
		// and the unsigned compares assume 32-bit addresses.
		return !((uint)_Ptr >= (uint)*(int*)((byte*)b + 4)) && !((uint)*(int*)b > (uint)_Ptr);
	}

	internal static unsafe void tidyVector(std.vector_DemoDevice* b)
	{
		// Same teardown as destroyVector: free only a non-null buffer, then always reset begin, end and
		// capacity to 0.
		if (*(int*)b != 0)
		{
			orphanAll((std._Container_base0*)b);
			delete((void*)*(int*)b);
		}
		*(int*)b = 0;
		*(int*)((byte*)b + 4) = 0;
		*(int*)((byte*)b + 8) = 0;
	}

	internal static unsafe void ced(std.vector_DemoDevice* b, InterfaceDemo.DemoDevice* c, InterfaceDemo.DemoDevice* d)
	{
	}

	internal static unsafe std.vector_val_DemoDevice* constructVectorVal(std.vector_val_DemoDevice* b, std.allocator_DemoDevice* _Al)
	{
		*(int*)b = 0;
		*(int*)((byte*)b + 4) = 0;
		*(int*)((byte*)b + 8) = 0;
		return b;
	}

	internal static unsafe void destroyVectorVal(std.vector_val_DemoDevice* b)
	{
	}

	internal static unsafe std.allocator_DemoDevice* constructAllocator(std.allocator_DemoDevice* b)
	{
		return b;
	}

	[SpecialName]
	internal static unsafe std.allocator_DemoDevice* constructAllocator(std.allocator_DemoDevice* b, std.allocator_DemoDevice* c)
	{
		return b;
	}

	internal static unsafe std.vector_DemoDevice_iterator* constructIterator(std.vector_DemoDevice_iterator* b, InterfaceDemo.DemoDevice* _Parg, std._Container_base0* _Pvector)
	{
		*(int*)b = (int)_Parg;
		return b;
	}

	internal static unsafe std.vector_DemoDevice_iterator* iteratorAdd(std.vector_DemoDevice_iterator* b, int _Off)
	{
		*(int*)b = *(int*)b + _Off * 232;
		return b;
	}

	internal static unsafe uint vectorCapacity(std.vector_DemoDevice* b)
	{
		// Capacity uses offset 8, the end of allocated storage, rather than the end of used
		// elements.
		return (uint)((*(int*)((byte*)b + 8) - *(int*)b) / 232);
	}

	internal static unsafe uint vectorMaxSize(std.vector_DemoDevice* b)
	{
		return 18512790u;
	}

	internal static unsafe uint vectorGrowTo(std.vector_DemoDevice* b, uint _Count)
	{
		uint capacity;
		uint half;
		uint grown;

		// Current capacity in elements: end-of-storage minus begin, divided by the 232-byte
		// element size.
		capacity = (uint)((*(int*)((byte*)b + 8) - *(int*)b) / 232);
		half = capacity >> 1;
		// Grow by half the current capacity unless that would pass the 18512790 cap, in which case
		// the growth candidate drops to 0 so the requested count wins below. For example, capacity
		// 10 gives 10 + 5 = 15; a request for 20 then returns 20, and a request for 12 returns 15.
		if (18512790u - half < capacity)
		{
			grown = 0;
		}
		else
		{
			grown = half + capacity;
		}
		uint result = grown;
		// Never return less than the caller asked for, so a large single request is satisfied in
		// one allocation.
		if (grown < _Count)
		{
			result = _Count;
		}
		return result;
	}

	internal static unsafe void deallocate(std.allocator_DemoDevice* b, InterfaceDemo.DemoDevice* _Ptr, uint count)
	{
		delete((void*)_Ptr);
	}

	internal static unsafe std.vector_DemoDevice_const_iterator* constructIterator(std.vector_DemoDevice_const_iterator* b, InterfaceDemo.DemoDevice* _Parg, std._Container_base0* _Pvector)
	{
		*(int*)b = (int)_Parg;
		return b;
	}

	internal static unsafe std.vector_DemoDevice_const_iterator* iteratorAdd(std.vector_DemoDevice_const_iterator* b, int _Off)
	{
		*(int*)b = *(int*)b + _Off * 232;
		return b;
	}

	internal static unsafe InterfaceDemo.DemoDevice* allocate(std.allocator_DemoDevice* b, uint _Count)
	{
		return allocateDemoDevices(_Count, 0u);
	}

	internal static unsafe uint allocatorMaxSize(std.allocator_DemoDevice* b)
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

	internal static unsafe InterfaceDemo.DemoDevice* vectorUmove(std.vector_DemoDevice* b, InterfaceDemo.DemoDevice* _First, InterfaceDemo.DemoDevice* _Last, InterfaceDemo.DemoDevice* _Ptr)
	{
		std._Nonscalar_ptr_iterator_tag tag =  default(std._Nonscalar_ptr_iterator_tag);
		return uninitializedCopy(_First, _Last, _Ptr, (std.allocator_DemoDevice*)((byte*)b + 12), 0, tag);
	}

	internal static unsafe InterfaceDemo.DemoDevice* cfb(InterfaceDemo.DemoDevice* _Arg)
	{
		return _Arg;
	}

	internal static unsafe InterfaceDemo.DemoDevice* cfd(InterfaceDemo.DemoDevice* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std._Nonscalar_ptr_iterator_tag iteratorCategory(InterfaceDemo.DemoDevice* b, InterfaceDemo.DemoDevice* c)
	{
		return default(std._Nonscalar_ptr_iterator_tag);
	}

	internal static unsafe void destroyRange(InterfaceDemo.DemoDevice* _First, InterfaceDemo.DemoDevice* _Last, std.allocator_DemoDevice* _Al, std._Nonscalar_ptr_iterator_tag tag)
	{
	}

	internal static unsafe InterfaceDemo.DemoDevice* uninitializedCopy(InterfaceDemo.DemoDevice* _First, InterfaceDemo.DemoDevice* _Last, InterfaceDemo.DemoDevice* _Dest, std.allocator_DemoDevice* _Al)
	{
		std._Nonscalar_ptr_iterator_tag tag =  default(std._Nonscalar_ptr_iterator_tag);
		return uninitializedCopy(_First, _Last, _Dest, _Al, 0, tag);
	}

	internal static unsafe InterfaceDemo.DemoDevice* cfh(InterfaceDemo.DemoDevice* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void cfi(std.allocator_DemoDevice* _Alval, InterfaceDemo.DemoDevice* _Pdest)
	{
	}

	internal static unsafe InterfaceDemo.DemoDevice* cfj(InterfaceDemo.DemoDevice* b)
	{
		return null;
	}

	internal static unsafe void cfl(std.allocator_DemoDevice* b, InterfaceDemo.DemoDevice* _Ptr)
	{
	}

	internal static unsafe void cfn(InterfaceDemo.DemoDevice* _Ptr)
	{
	}

	internal static unsafe void* deleteDemoDevice(InterfaceDemo.DemoDevice* device, uint flags)
	{
		// Bit 0 of the flags decides whether the memory is also freed. The pointer is returned
		// either way, so callers must not use it after bit 0 was set.
		if ((flags & 1u) != 0u)
		{
			delete((void*)device);
		}
		return (void*)device;
	}

	internal static unsafe InterfaceDemo.DemoDevice* cfp(InterfaceDemo.DemoDevice* _Arg)
	{
		return _Arg;
	}

	internal static unsafe long time(long* _Time)
	{
		return _time64(_Time);
	}

	internal static unsafe double cfy(InterfaceErgo* b)
	{
		lockMutex((InterfaceBase*)b);
		// Each InterfaceErgo wrapper passes the driver handle stored at offset 8 and brackets the
		// driver call with lockMutex/unlockMutex, so calls from several threads reach the driver one at a time.
		double result = bve(*(int*)((byte*)b + 8));
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool cgb(InterfaceErgo* b)
	{
		lockMutex((InterfaceBase*)b);
		bool result = bvh(*(int*)((byte*)b + 8));
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe void ergo_exit(InterfaceErgo* b)
	{
		// This call is made without the lockMutex/unlockMutex bracket, unlike the locked wrappers.
		nativeErgoExit(*(int*)((byte*)b + 8));
	}

	internal static unsafe int cgd(InterfaceErgo* b)
	{
		lockMutex((InterfaceBase*)b);
		int result = bvj(*(int*)((byte*)b + 8));
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe sbyte* cge(InterfaceErgo* b)
	{
		lockMutex((InterfaceBase*)b);
		sbyte* result = bvk(*(int*)((byte*)b + 8));
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe int cgf(InterfaceErgo* b)
	{
		lockMutex((InterfaceBase*)b);
		int result = bvm(*(int*)((byte*)b + 8));
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe sbyte* ergo_getTrainerString(InterfaceErgo* b, int index, TrainerStringInfoType iTSIT_InfoNr)
	{
		lockMutex((InterfaceBase*)b);
		sbyte* result = nativeErgoGetTrainerString(*(int*)((byte*)b + 8), index, iTSIT_InfoNr);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe sbyte* ergo_getTrainerStringById(InterfaceErgo* b, int GeraeteID, TrainerStringInfoType iTSIT_InfoNr)
	{
		lockMutex((InterfaceBase*)b);
		sbyte* result = nativeErgoGetTrainerStringById(*(int*)((byte*)b + 8), GeraeteID, iTSIT_InfoNr);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe double ergo_getTrainerInfo(InterfaceErgo* b, int index, TrainerInfoType iTIT_InfoNr)
	{
		lockMutex((InterfaceBase*)b);
		double result = nativeErgoGetTrainerInfo(*(int*)((byte*)b + 8), index, iTIT_InfoNr);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe double ergo_getTrainerInfoById(InterfaceErgo* b, int GeraeteID, TrainerInfoType iTIT_InfoNr)
	{
		lockMutex((InterfaceBase*)b);
		double result = nativeErgoGetTrainerInfoById(*(int*)((byte*)b + 8), GeraeteID, iTIT_InfoNr);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe void ergo_abortCheckBTDevice(InterfaceErgo* b)
	{
		// Called without the lockMutex/unlockMutex bracket, the same as ergo_exit.
		nativeErgoAbortCheckBTDevice(*(int*)((byte*)b + 8));
	}

	internal static unsafe int ergo_bindMulti(InterfaceErgo* b, int Port, [MarshalAs(UnmanagedType.U1)] bool biOnlyComTest)
	{
		lockMutex((InterfaceBase*)b);
		int result = nativeErgoBindMulti(*(int*)((byte*)b + 8), Port, biOnlyComTest);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe int ergo_checkBTDevice(InterfaceErgo* b, long btAddr, [MarshalAs(UnmanagedType.U1)] bool isSmart)
	{
		lockMutex((InterfaceBase*)b);
		// Bluetooth variant: the device address is passed as a 64-bit value, with isSmart
		// forwarded unchanged.
		int result = nativeErgoCheckBTDevice(*(int*)((byte*)b + 8), btAddr, isSmart);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe sbyte* ergo_name(InterfaceErgo* b, int Handle)
	{
		lockMutex((InterfaceBase*)b);
		sbyte* result = nativeErgoName(*(int*)((byte*)b + 8), Handle);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool cgq(InterfaceErgo* b, int Handle)
	{
		lockMutex((InterfaceBase*)b);
		bool result = bvo(*(int*)((byte*)b + 8), Handle);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe void ergo_keyDown(InterfaceErgo* b, int handle, int key)
	{
		lockMutex((InterfaceBase*)b);
		nativeErgoKeyDown(*(int*)((byte*)b + 8), handle, key);
		unlockMutex((InterfaceBase*)b);
	}

	internal static unsafe void ergo_keyUp(InterfaceErgo* b, int handle, int key)
	{
		lockMutex((InterfaceBase*)b);
		nativeErgoKeyUp(*(int*)((byte*)b + 8), handle, key);
		unlockMutex((InterfaceBase*)b);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ergo_isKeyPressed(InterfaceErgo* b, int handle, int key)
	{
		lockMutex((InterfaceBase*)b);
		bool result = nativeErgoIsKeyPressed(*(int*)((byte*)b + 8), handle, key);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe int ergo_getId(InterfaceErgo* b, int index)
	{
		lockMutex((InterfaceBase*)b);
		int result = nativeErgoGetId(*(int*)((byte*)b + 8), index);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe int ergo_getBTHandle(InterfaceErgo* b, long btAddr, int GeraeteID, [MarshalAs(UnmanagedType.U1)] bool isSmart)
	{
		lockMutex((InterfaceBase*)b);
		int result = nativeErgoGetBTHandle(*(int*)((byte*)b + 8), btAddr, GeraeteID, isSmart);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe int ergo_getHandle(InterfaceErgo* b, int Port, int GeraeteID)
	{
		lockMutex((InterfaceBase*)b);
		int result = nativeErgoGetHandle(*(int*)((byte*)b + 8), Port, GeraeteID);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe void ergo_reset(InterfaceErgo* b, int Handle)
	{
		lockMutex((InterfaceBase*)b);
		nativeErgoReset(*(int*)((byte*)b + 8), Handle);
		unlockMutex((InterfaceBase*)b);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ergo_getErrorState(InterfaceErgo* b, int Handle)
	{
		lockMutex((InterfaceBase*)b);
		bool result = nativeErgoGetErrorState(*(int*)((byte*)b + 8), Handle);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe int ergo_unbindMulti(InterfaceErgo* b, int Port, [MarshalAs(UnmanagedType.U1)] bool biOnlyComTest)
	{
		lockMutex((InterfaceBase*)b);
		int result = nativeErgoUnbindMulti(*(int*)((byte*)b + 8), Port, biOnlyComTest);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe void ergo_GeraeteBelegung(InterfaceErgo* b, int Handle, int Port, int TasterInfos)
	{
		lockMutex((InterfaceBase*)b);
		nativeErgoGeraeteBelegung(*(int*)((byte*)b + 8), Handle, Port, TasterInfos);
		unlockMutex((InterfaceBase*)b);
	}

	internal static unsafe void ergo_clearErrorState(InterfaceErgo* b, int Handle)
	{
		lockMutex((InterfaceBase*)b);
		nativeErgoClearErrorState(*(int*)((byte*)b + 8), Handle);
		unlockMutex((InterfaceBase*)b);
	}

	internal static unsafe void ergo_setCockpitFeedback(InterfaceErgo* b, int Handle, [MarshalAs(UnmanagedType.U1)] bool standby)
	{
		lockMutex((InterfaceBase*)b);
		nativeErgoSetCockpitFeedback(*(int*)((byte*)b + 8), Handle, standby);
		unlockMutex((InterfaceBase*)b);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ergo_getCockpitFeedback(InterfaceErgo* b, int Handle)
	{
		lockMutex((InterfaceBase*)b);
		bool result = nativeErgoGetCockpitFeedback(*(int*)((byte*)b + 8), Handle);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe int ergo_deviceCount(InterfaceErgo* b)
	{
		lockMutex((InterfaceBase*)b);
		int result = nativeErgoDeviceCount(*(int*)((byte*)b + 8));
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe int chf(InterfaceErgo* b, int Index)
	{
		lockMutex((InterfaceBase*)b);
		int result = bwh(*(int*)((byte*)b + 8), Index);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe void chg(InterfaceErgo* b)
	{
		// Called without the lockMutex/unlockMutex bracket.
		bwi(*(int*)((byte*)b + 8));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ergo_getWerte2(InterfaceErgo* b, int Handle, bool* Button1, bool* Button2, bool* Button3, bool* Button4, bool* Button5, bool* Button6, int* source)
	{
		// The button state goes straight through without the lockMutex/unlockMutex bracket; the six flags and
		// source are written through the caller's pointers, which must be valid.
		return nativeErgoGetWerte2(*(int*)((byte*)b + 8), Handle, Button1, Button2, Button3, Button4, Button5, Button6, source);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool chi(InterfaceErgo* b, int Handle, int* keys, int* wheel, int* panels, ref bool isNew)
	{
		// Also unbracketed. isNew is passed by ref so the driver can report whether the keys,
		// wheel and panels values changed.
		return bwm(*(int*)((byte*)b + 8), Handle, keys, wheel, panels, ref isNew);
	}

	internal static unsafe int ergo_getHandleInfo(InterfaceErgo* b, int Handle, GeraeteHandleInfoType iTGH_InfoNr)
	{
		lockMutex((InterfaceBase*)b);
		int result = nativeErgoGetHandleInfo(*(int*)((byte*)b + 8), Handle, iTGH_InfoNr);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool chk(InterfaceErgo* b, int Handle, TrainingsDataType iTDG_InfoNr)
	{
		lockMutex((InterfaceBase*)b);
		bool result = bwq(*(int*)((byte*)b + 8), Handle, iTDG_InfoNr);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	internal static unsafe double ergo_getTrainingsData(InterfaceErgo* b, int Handle, TrainingsDataType iTDG_InfoNr)
	{
		lockMutex((InterfaceBase*)b);
		double result = nativeErgoGetTrainingsData(*(int*)((byte*)b + 8), Handle, iTDG_InfoNr);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool chm(InterfaceErgo* b, int Handle, TrainingsSetDataType iTGS_InfoNr)
	{
		lockMutex((InterfaceBase*)b);
		bool result = bws(*(int*)((byte*)b + 8), Handle, iTGS_InfoNr);
		unlockMutex((InterfaceBase*)b);
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ergo_setTrainingsData(InterfaceErgo* b, int Handle, TrainingsSetDataType iTGS_InfoNr, double dWert)
	{
		lockMutex((InterfaceBase*)b);
		// dWert is forwarded as is; whether it was accepted is known only from the returned bool.
		bool result = nativeErgoSetTrainingsData(*(int*)((byte*)b + 8), Handle, iTGS_InfoNr, dWert);
		unlockMutex((InterfaceBase*)b);
		return result;
	}
}
