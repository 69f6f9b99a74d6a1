#pragma warning disable 109

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using GARVATRO.Database;
using GARVATRO.Device;
using std;
using GhostDevice = GARVATRO.Device.InterfaceGhost.GhostDevice;

internal unsafe partial class Module1
{
	internal static ConnectionList* connectionList;

	internal static int th;

	/// <summary>
	/// The last handle given to a demo or replay device; handles count up from 1.
	/// </summary>
	private static int lastHandle;

	private static InterfaceDemo.DemoDevice* demoDummy;

	private static vector_PivotObject* portList;

	private static bool traceStopped;

	private static long lowMemory = 0x10000000L;

	/// <summary>
	/// The GCHandles that the module keeps in 32-bit fields: a field holds its index here + 1, so 0
	/// stays "none".
	/// </summary>
	private static readonly List<IntPtr> gcroots = new List<IntPtr>();

	[DllImport("libc", EntryPoint = "mmap")]
	private static extern void* mmap(void* addr, nuint length, int prot, int flags, int fd, nint offset);

	[DllImport("libc", EntryPoint = "munmap")]
	private static extern int munmap(void* addr, nuint length);

	[DllImport("kernel32.dll")]
	internal static extern int CloseHandle(int hObject);

	[DllImport("kernel32.dll")]
	internal static extern int EscapeCommFunction(int hFile, uint dwFunc);

	[DllImport("kernel32.dll")]
	private static extern int CreateFileA(string lpFileName, uint dwDesiredAccess, uint dwShareMode, int lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, int hTemplateFile);

	[DllImport("kernel32.dll")]
	private static extern int GetCommModemStatus(int hFile, uint* lpModemStat);

	/// <summary>
	/// operator new: zeroed memory below 2 GiB, so that the module's 32-bit pointer fields hold it
	/// (x64: MAP_32BIT; elsewhere the next free place from lowMemory on, MAP_FIXED_NOREPLACE). The
	/// length is kept in the 8 bytes before the block.
	/// </summary>
	internal static void* @new(uint size)
	{
		uint length = size + 8u;
		byte* block;
		if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
		{
			block = (byte*)mmap(null, length, 3, 0x62, -1, 0);
		}
		else
		{
			long span = (length + 0xFFFFL) & ~0xFFFFL;
			do
			{
				long place = Interlocked.Add(ref lowMemory, span) - span;
				block = place + span <= 0x80000000L ? (byte*)mmap((void*)place, length, 3, 0x100022, -1, 0) : null;
			}
			while ((nint)block == -1);
		}
		if (block == null || (nint)block == -1 || (ulong)block + length > 0x80000000UL)
		{
			throw new OutOfMemoryException();
		}
		*(uint*)block = length;
		return block + 8;
	}

	internal static void delete(void* p)
	{
		if (p != null)
		{
			munmap((byte*)p - 8, *(uint*)((byte*)p - 8));
		}
	}

	/// <summary>
	/// Placement delete: the memory belongs to the caller.
	/// </summary>
	internal static void delete(void* p, void* place)
	{
	}

	internal static void* memmove(void* _Dst, void* _Src, uint _Size)
	{
		Buffer.MemoryCopy(_Src, _Dst, _Size, _Size);
		return _Dst;
	}

	internal static uint GetTickCount()
	{
		return (uint)Environment.TickCount;
	}

	internal static void Sleep(uint dwMilliseconds)
	{
		Thread.Sleep((int)dwMilliseconds);
	}

	internal static long _time64(long* _Time)
	{
		long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		if (_Time != null)
		{
			*_Time = now;
		}
		return now;
	}

	internal static double pow(double _X, int _Y)
	{
		return Math.Pow(_X, _Y);
	}

	internal static int _atexit_m(delegate*<void> func)
	{
		IntPtr function = (IntPtr)func;
		AppDomain.CurrentDomain.ProcessExit += (sender, e) => ((delegate*<void>)function)();
		return 0;
	}

	/// <summary>
	/// At exit the shared connection list is freed.
	/// </summary>
	internal static void freeConnectionList()
	{
		if (connectionList != null)
		{
			delete(connectionList);
			connectionList = null;
		}
	}

	/// <summary>
	/// The communication trace: lines go to System.Diagnostics.Trace until stopTrace stops it.
	/// </summary>
	internal static void TraceWriteLine(string line)
	{
		if (!traceStopped)
		{
			System.Diagnostics.Trace.WriteLine(line);
		}
	}

	/// <summary>
	/// Stops the communication trace.
	/// </summary>
	internal static void stopTrace()
	{
		traceStopped = true;
		System.Diagnostics.Trace.Flush();
	}

	internal static int gcrootIndex(GCHandle handle)
	{
		lock (gcroots)
		{
			gcroots.Add(GCHandle.ToIntPtr(handle));
			return gcroots.Count;
		}
	}

	internal static GCHandle gcrootHandle(int index)
	{
		lock (gcroots)
		{
			return GCHandle.FromIntPtr(gcroots[index - 1]);
		}
	}

	/// <summary>
	/// The interface lock: the trigger of the managed InterfaceBase whose index is at offset 0.
	/// </summary>
	internal static void lockMutex(InterfaceBase* b)
	{
		((InterfaceTrigger)gcrootHandle(*(int*)b).Target).lockMutex();
	}

	internal static void unlockMutex(InterfaceBase* b)
	{
		((InterfaceTrigger)gcrootHandle(*(int*)b).Target).unlockMutex();
	}

	/// <summary>
	/// Creates the demo interface with an empty device list.
	/// </summary>
	internal static InterfaceDemo* initDemoInterface(TriggerThread tthread)
	{
		InterfaceDemo* demo = (InterfaceDemo*)@new(68u);
		*(int*)demo = gcrootIndex(GCHandle.Alloc(new InterfaceTrigger(tthread)));
		constructVector((vector_DemoDevice*)((byte*)demo + 20));
		*(int*)((byte*)demo + 36) = (int)GetTickCount();
		constructString((string_char*)((byte*)demo + 40));
		return demo;
	}

	/// <summary>
	/// Creates the replay interface with an empty device list.
	/// </summary>
	internal static InterfaceGhost* initGhostInterface(TriggerThread tthread)
	{
		InterfaceGhost* interfaceHandle = (InterfaceGhost*)@new((uint)sizeof(InterfaceGhost));
		interfaceHandle->root = gcrootIndex(GCHandle.Alloc(new InterfaceTrigger(tthread)));
		interfaceHandle->time = (int)GetTickCount();
		constructString(&interfaceHandle->m_ProtocolFile);
		return interfaceHandle;
	}

	/// <summary>
	/// Loads the ergometer driver; null when it does not load.
	/// </summary>
	internal static InterfaceErgo* initErgoInterface(TriggerThread tthread)
	{
		int libHandle = LoadErgoDriver();
		if (libHandle == 0)
		{
			return null;
		}
		InterfaceErgo* ergo = (InterfaceErgo*)@new(12u);
		ergo->root = gcrootIndex(GCHandle.Alloc(new InterfaceTrigger(tthread)));
		ergo->m_LibHandle = libHandle;
		return ergo;
	}

	/// <summary>
	/// The device type of a device ID in the loaded device list (dtBase without a list).
	/// </summary>
	private static GARVATRO.Device.Common.DeviceType deviceTypeOf(int id)
	{
		if (DeviceFactory.DeviceList != null)
		{
			return DeviceFactory.DeviceList.devTypeByDevID(id);
		}
		return GARVATRO.Device.Common.DeviceType.dtBase;
	}

	/// <summary>
	/// Makes room for _Count more elements of _Size bytes in a vector (begin, end, capacity end as
	/// 32-bit pointers): the capacity grows by half, or to what is needed.
	/// </summary>
	internal static void reserveVector(int* self, uint _Count, uint _Size)
	{
		uint size = (uint)(self[1] - self[0]) / _Size;
		uint capacity = (uint)(self[2] - self[0]) / _Size;
		if (capacity - size < _Count)
		{
			uint newCapacity = capacity + (capacity >> 1);
			if (newCapacity < size + _Count)
			{
				newCapacity = size + _Count;
			}
			byte* storage = (byte*)@new(newCapacity * _Size);
			memmove(storage, (void*)self[0], size * _Size);
			delete((void*)self[0]);
			self[0] = (int)storage;
			self[1] = (int)(storage + size * _Size);
			self[2] = (int)(storage + newCapacity * _Size);
		}
	}

	internal static void reserveVector(vector_int* self, uint _Count)
	{
		reserveVector((int*)self, _Count, 4u);
	}

	internal static void reserveVector(vector_Connection* self, uint _Count)
	{
		reserveVector((int*)self, _Count, 4u);
	}

	internal static void reserveVector(vector_string* self, uint _Count)
	{
		reserveVector((int*)self, _Count, 28u);
	}

	internal static void reserveVector(vector_IXMLDOMNode* self, uint _Count)
	{
		reserveVector((int*)self, _Count, 4u);
	}

	/// <summary>
	/// _Container_base0 keeps no iterators, so there is nothing to orphan.
	/// </summary>
	internal static void orphanAll(_Container_base0* self)
	{
	}

	/// <summary>
	/// Frees every string of the vector and its storage.
	/// </summary>
	internal static void tidyVector(vector_string* self)
	{
		if (0 != *(int*)self)
		{
			for (uint i = 0u; i < vectorSize(self); i++)
			{
				ClearString(null, vectorAt(self, i));
			}
			delete((void*)(*(int*)self));
		}
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
	}

	/// <summary>
	/// Empties the vector: end goes back to begin.
	/// </summary>
	internal static void clearVector(bu* self)
	{
		*(int*)((byte*)self + 4) = *(int*)self;
	}

	internal static void tidyVector(cu* self)
	{
		if (0 != *(int*)self)
		{
			delete((void*)(*(int*)self));
		}
		*(int*)self = 0;
		*(int*)((byte*)self + 4) = 0;
		*(int*)((byte*)self + 8) = 0;
	}

	internal static string_char* stringAssign(string_char* self, string_char* _Right)
	{
		return stringAssign(self, _Right, 0u, uint.MaxValue);
	}

	/// <summary>
	/// Assigns _Count chars of _Right from _Roff on (at most to its end).
	/// </summary>
	internal static string_char* stringAssign(string_char* self, string_char* _Right, uint _Roff, uint _Count)
	{
		uint size = (uint)StringLength(_Right);
		if (_Roff > size)
		{
			throw new ArgumentOutOfRangeException("_Roff");
		}
		if (_Count > size - _Roff)
		{
			_Count = size - _Roff;
		}
		return basic_string_char.basic_string(self, StringData(_Right) + _Roff, _Count);
	}

	internal static string_wchar* stringAssign(string_wchar* self, string_wchar* _Right)
	{
		char* text = 8u <= (uint)(*(int*)((byte*)_Right + 20)) ? (char*)(*(int*)_Right) : (char*)_Right;
		return basic_string_wchar.basic_string(self, text, (uint)(*(int*)((byte*)_Right + 16)));
	}

	/// <summary>
	/// find: the first position from _Off where the _Count chars of _Ptr occur, uint.MaxValue when
	/// none.
	/// </summary>
	internal static uint stringFind(string_char* self, sbyte* _Ptr, uint _Off, uint _Count)
	{
		uint size = (uint)StringLength(self);
		sbyte* text = StringData(self);
		for (uint position = _Off; position <= size && _Count <= size - position; position++)
		{
			uint matched = 0u;
			while (matched < _Count && text[position + matched] == _Ptr[matched])
			{
				matched++;
			}
			if (matched == _Count)
			{
				return position;
			}
		}
		return uint.MaxValue;
	}

	/// <summary>
	/// append: _Count copies of _Ch.
	/// </summary>
	internal static string_char* stringAppend(string_char* self, uint _Count, sbyte _Ch)
	{
		uint size = (uint)StringLength(self);
		sbyte* text = (sbyte*)@new(size + _Count + 1u);
		memmove(text, StringData(self), size);
		for (uint i = 0u; i < _Count; i++)
		{
			text[size + i] = _Ch;
		}
		basic_string_char.basic_string(self, text, size + _Count);
		delete(text);
		return self;
	}

	internal static char* allocateWChars(uint _Count, int ptr)
	{
		return (char*)@new(_Count * 2u);
	}

	internal static InterfaceDemo.DemoDevice* allocateDemoDevices(uint _Count, uint ptr)
	{
		return (InterfaceDemo.DemoDevice*)@new(_Count * 232u);
	}

	/// <summary>
	/// Copies the devices [_First, _Last) to _Dest and returns the end of the copy.
	/// </summary>
	internal static InterfaceDemo.DemoDevice* uninitializedCopy(InterfaceDemo.DemoDevice* _First, InterfaceDemo.DemoDevice* _Last, InterfaceDemo.DemoDevice* _Dest, allocator_DemoDevice* _Al, int ptr, _Nonscalar_ptr_iterator_tag tag)
	{
		uint length = (uint)((byte*)_Last - (byte*)_First);
		memmove(_Dest, _First, length);
		return (InterfaceDemo.DemoDevice*)((byte*)_Dest + length);
	}

	/// <summary>
	/// The demo device with this handle; for an unknown handle an invalid dummy (validity byte 0).
	/// </summary>
	internal static InterfaceDemo.DemoDevice* getDeviceByHandle(InterfaceDemo* demo, int handle)
	{
		for (byte* device = (byte*)(*(int*)((byte*)demo + 20)); device < (byte*)(*(int*)((byte*)demo + 24)); device += 232)
		{
			if (*(int*)(device + 12) == handle)
			{
				return (InterfaceDemo.DemoDevice*)device;
			}
		}
		if (demoDummy == null)
		{
			demoDummy = constructDemoDevice((InterfaceDemo.DemoDevice*)@new(232u), true);
		}
		return demoDummy;
	}

	/// <summary>
	/// Resets a valid demo device's live values (initDeviceValues); type, id and handle stay.
	/// </summary>
	internal static void resetDevice(InterfaceDemo* demo, int Handle)
	{
		InterfaceDemo.DemoDevice* device = getDeviceByHandle(demo, Handle);
		if (*(byte*)device != 0)
		{
			initDeviceValues(device);
		}
	}

	/// <summary>
	/// Adds a demo device for a device ID and returns its new handle.
	/// </summary>
	internal static int demo_addDevice(InterfaceDemo* demo, int id)
	{
		lockMutex((InterfaceBase*)demo);
		int* devices = (int*)((byte*)demo + 20);
		if (devices[1] == devices[2])
		{
			reserveVector(devices, 1u, 232u);
		}
		InterfaceDemo.DemoDevice* device = constructDemoDevice((InterfaceDemo.DemoDevice*)devices[1]);
		devices[1] = devices[1] + 232;
		*(int*)((byte*)device + 4) = (int)deviceTypeOf(id);
		*(int*)((byte*)device + 8) = id;
		int handle = Interlocked.Increment(ref lastHandle);
		*(int*)((byte*)device + 12) = handle;
		unlockMutex((InterfaceBase*)demo);
		return handle;
	}

	/// <summary>
	/// Adds a replay device for a device ID that plays the given training, and returns its new
	/// handle.
	/// </summary>
	internal static int ghost_addDevice(InterfaceGhost* interfaceHandle, int id, Training training) {
		lockMutex((InterfaceBase*)interfaceHandle);
		if (interfaceHandle->m_DevicesLast == interfaceHandle->m_DevicesEnd) {
			int count = (int)(interfaceHandle->m_DevicesLast - interfaceHandle->m_DevicesFirst);
			GhostDevice* devices = (GhostDevice*)@new((uint)((count * 2 + 1) * sizeof(GhostDevice)));
			memmove(devices, interfaceHandle->m_DevicesFirst, (uint)(count * sizeof(GhostDevice)));
			delete(interfaceHandle->m_DevicesFirst);
			interfaceHandle->m_DevicesFirst = devices;
			interfaceHandle->m_DevicesLast = devices + count;
			interfaceHandle->m_DevicesEnd = devices + count * 2 + 1;
		}
		GhostDevice* g = interfaceHandle->m_DevicesLast++;
		setType(g, deviceTypeOf(id));
		setId(g, id);
		int handle = Interlocked.Increment(ref lastHandle);
		setHandle(g, handle);
		initTrainingRoot(&g->training);
		initPointsRoot(&g->trainingProfile);
		assignPoints(&g->trainingProfile, new List<TrainingData>());
		setTraining(g, training);
		initDeviceValues(g);
		unlockMutex((InterfaceBase*)interfaceHandle);
		return handle;
	}

	/// <summary>
	/// Returns null for an unknown handle.
	/// </summary>
	internal static GhostDevice* getDeviceByHandle(InterfaceGhost* interfaceHandle, int handle) {
		for (GhostDevice* dev = interfaceHandle->m_DevicesFirst; dev < interfaceHandle->m_DevicesLast; dev++) {
			if (dev->handle == handle) {
				return dev;
			}
		}
		return null;
	}

	/// <summary>
	/// Resets the live values of the device (initDeviceValues); an unknown handle is ignored.
	/// </summary>
	internal static void resetDevice(InterfaceGhost* interfaceHandle, int handle) {
		GhostDevice* dev = getDeviceByHandle(interfaceHandle, handle);
		if (dev != null) {
			initDeviceValues(dev);
		}
	}

	internal static ConnectionList* constructConnectionList(ConnectionList* self)
	{
		return self;
	}

	/// <summary>
	/// Clears the counters of the shared list.
	/// </summary>
	internal static void clearCounters(ConnectionList* self)
	{
		*(int*)((byte*)self + 44) = 0;
	}

	internal static void setLightShow(Connection* self, [MarshalAs(UnmanagedType.U1)] bool on)
	{
		setLightShow((PivotObject*)(*(int*)((byte*)self + 316)), on);
	}

	internal static double csg(PivotObject* self, int value)
	{
		return value;
	}

	internal static double csh(PivotObject* self, int value)
	{
		return value;
	}

	/// <summary>
	/// Reads course data from the device into Buffer: the count of values read, -1 on failure.
	/// Without an open port nothing is read.
	/// </summary>
	internal static int readCourseData(PivotObject* self, short* Buffer, int maxDataLen)
	{
		if (!IsOpen(self))
		{
			return -1;
		}
		return 0;
	}

	/// <summary>
	/// The port list, created on first use.
	/// </summary>
	internal static vector_PivotObject* getPortList()
	{
		if (portList == null)
		{
			portList = (vector_PivotObject*)@new(12u);
		}
		return portList;
	}

	/// <summary>
	/// The index of the port object for a port number; one is added when there is none.
	/// </summary>
	internal static uint findPort(vector_PivotObject* self, int iPort)
	{
		for (uint i = 0u; i < vectorSize(self); i++)
		{
			if (*(int*)(*(int*)vectorAt(self, i)) == iPort)
			{
				return i;
			}
		}
		int port = (int)@new(1700u);
		*(int*)port = iPort;
		vectorPushBack((vector_int*)self, &port);
		return vectorSize(self) - 1u;
	}

	internal static PivotObject* portAt(vector_PivotObject* self, uint _Pos)
	{
		return (PivotObject*)(*(int*)vectorAt(self, _Pos));
	}

	/// <summary>
	/// Opens the port: a COM port through Win32, a Bluetooth link through its device object (72
	/// classic, 76 smart). Port and baud rate of 0 keep the stored ones.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool openPort(PivotObject* pivot, TportParam* rPort, int iPort, int iBaud)
	{
		byte* portBytes = (byte*)rPort;
		if (iPort != 0)
		{
			*(int*)rPort = iPort;
		}
		if (iBaud != 0)
		{
			*(int*)(portBytes + 4) = iBaud;
		}
		if (portBytes[9] != 0)
		{
			portBytes[26] = (byte)(*(int*)((byte*)pivot + 72) != 0 ? 1 : 0);
		}
		else if (portBytes[10] != 0)
		{
			portBytes[26] = (byte)(*(int*)((byte*)pivot + 76) != 0 ? 1 : 0);
		}
		else
		{
			int handle = CreateFileA("\\\\.\\COM" + (*(int*)rPort).ToString(), 0xC0000000u, 0u, 0, 3u, 0u, 0);
			*(int*)(portBytes + 28) = handle;
			portBytes[26] = (byte)(handle != -1 ? 1 : 0);
		}
		return portBytes[26] != 0;
	}

	/// <summary>
	/// Works off pending input; true while some was handled. Nothing is pending without an open
	/// port.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool processInput(PivotObject* pivot)
	{
		return false;
	}

	/// <summary>
	/// The modem status bits (CTS 16, DSR 32, RING 64, RLSD 128) of the COM port.
	/// </summary>
	internal static uint getModemStatus(PivotObject* pivot)
	{
		uint status = 0u;
		if (IsOpen(pivot))
		{
			GetCommModemStatus(*(int*)((byte*)pivot + 28), &status);
		}
		return status;
	}

	internal static uint getModemStatusAlt(PivotObject* pivot)
	{
		return getModemStatus(pivot);
	}

	/// <summary>
	/// The handle holds a GCHandle whose target must be a BTSmartDevice (twin of getZalvevexDevice).
	/// </summary>
	internal static BTSmartDevice getBTSmartDevice(gcroot_BTSmartDevice* handle)
	{
		GCHandle target = (GCHandle)new IntPtr(*(int*)handle);
		return (BTSmartDevice)target.Target;
	}

	internal static IDisposable asDisposable(gcroot_ZalvevexDevice2* handle)
	{
		return getZalvevexDevice(handle);
	}

	internal static IDisposable asDisposable(gcroot_BTSmartDevice* handle)
	{
		return getBTSmartDevice(handle);
	}

	/// <summary>
	/// gcroot destructor: frees the GCHandle.
	/// </summary>
	internal static void freeGcroot(gcroot_ZalvevexDevice2* self)
	{
		((GCHandle)new IntPtr(*(int*)self)).Free();
	}

	internal static void freeGcroot(gcroot_BTSmartDevice* self)
	{
		((GCHandle)new IntPtr(*(int*)self)).Free();
	}
}
