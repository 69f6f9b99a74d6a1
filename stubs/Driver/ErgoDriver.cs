// STAND-IN for the maker's ergometer driver DLL (its entry points bve…bws and nativeErgo*, which
// Module1 calls with the library handle m_LibHandle). No ergometer is reachable through it here:
// it binds no device, so a search or a Bluetooth probe finds none and ends through the factory's
// notifi_* callbacks as the driver's does; keys held and cockpit standby are kept per device handle.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using GARVATRO.Device;

internal unsafe partial class Module1
{
	private class ErgoDriver
	{
		internal readonly HashSet<long> keys = new HashSet<long>();
		internal readonly HashSet<int> standby = new HashSet<int>();
	}

	private static readonly List<ErgoDriver> ergoDrivers = new List<ErgoDriver>();

	/// <summary>
	/// Loads the driver: its library handle (from 1 on), 0 when it does not load.
	/// </summary>
	internal static int LoadErgoDriver()
	{
		lock (ergoDrivers)
		{
			ergoDrivers.Add(new ErgoDriver());
			return ergoDrivers.Count;
		}
	}

	private static ErgoDriver ergoDriver(int libHandle)
	{
		lock (ergoDrivers)
		{
			return ergoDrivers[libHandle - 1];
		}
	}

	private static long keyOf(int handle, int key)
	{
		return ((long)handle << 32) | (uint)key;
	}

	/// <summary>
	/// The driver version.
	/// </summary>
	internal static double bve(int lib) { return 1.0; }

	internal static bool bvh(int lib) { return false; }

	internal static void nativeErgoExit(int lib) { }

	internal static int bvj(int lib) { return 0; }

	internal static sbyte* bvk(int lib) { return null; }

	internal static int bvm(int lib) { return 0; }

	internal static sbyte* nativeErgoName(int lib, int Handle) { return null; }

	internal static bool bvo(int lib, int Handle) { return false; }

	internal static sbyte* nativeErgoGetTrainerString(int lib, int index, TrainerStringInfoType iTSIT_InfoNr) { return null; }

	internal static sbyte* nativeErgoGetTrainerStringById(int lib, int GeraeteID, TrainerStringInfoType iTSIT_InfoNr) { return null; }

	internal static double nativeErgoGetTrainerInfo(int lib, int index, TrainerInfoType iTIT_InfoNr) { return 0.0; }

	internal static double nativeErgoGetTrainerInfoById(int lib, int GeraeteID, TrainerInfoType iTIT_InfoNr) { return 0.0; }

	internal static void nativeErgoAbortCheckBTDevice(int lib) { }

	/// <summary>
	/// Starts the Bluetooth probe of btAddr and returns 0: its end (device ID found, 0: none) goes to
	/// notifi_searchBTDeviceEnd.
	/// </summary>
	internal static int nativeErgoCheckBTDevice(int lib, long btAddr, bool isSmart)
	{
		new Thread(() => DeviceFactory.notifi_searchBTDeviceEnd(0, btAddr, isSmart)) { IsBackground = true }.Start();
		return 0;
	}

	/// <summary>
	/// Searches a port for devices: the count found.
	/// </summary>
	internal static int nativeErgoBindMulti(int lib, int Port, bool biOnlyComTest) { return 0; }

	internal static int nativeErgoGetId(int lib, int index) { return 0; }

	internal static int nativeErgoGetBTHandle(int lib, long btAddr, int GeraeteID, bool isSmart) { return 0; }

	internal static int nativeErgoGetHandle(int lib, int Port, int GeraeteID) { return 0; }

	internal static void nativeErgoReset(int lib, int Handle) { }

	internal static bool nativeErgoGetErrorState(int lib, int Handle) { return false; }

	internal static int nativeErgoUnbindMulti(int lib, int Port, bool biOnlyComTest) { return 0; }

	internal static void nativeErgoGeraeteBelegung(int lib, int Handle, int Port, int TasterInfos) { }

	internal static void nativeErgoClearErrorState(int lib, int Handle) { }

	internal static int nativeErgoDeviceCount(int lib) { return 0; }

	internal static int bwh(int lib, int Index) { return 0; }

	internal static void bwi(int lib) { }

	internal static void nativeErgoKeyDown(int lib, int handle, int key)
	{
		lock (ergoDriver(lib).keys) { ergoDriver(lib).keys.Add(keyOf(handle, key)); }
	}

	internal static void nativeErgoKeyUp(int lib, int handle, int key)
	{
		lock (ergoDriver(lib).keys) { ergoDriver(lib).keys.Remove(keyOf(handle, key)); }
	}

	internal static bool nativeErgoIsKeyPressed(int lib, int handle, int key)
	{
		lock (ergoDriver(lib).keys) { return ergoDriver(lib).keys.Contains(keyOf(handle, key)); }
	}

	internal static bool bwm(int lib, int Handle, int* keys, int* wheel, int* panels, ref bool isNew)
	{
		isNew = false;
		return false;
	}

	internal static bool nativeErgoGetWerte2(int lib, int Handle, bool* Button1, bool* Button2, bool* Button3, bool* Button4, bool* Button5, bool* Button6, int* source)
	{
		return false;
	}

	internal static int nativeErgoGetHandleInfo(int lib, int Handle, GeraeteHandleInfoType iTGH_InfoNr) { return 0; }

	internal static bool bwq(int lib, int Handle, TrainingsDataType iTDG_InfoNr) { return false; }

	internal static double nativeErgoGetTrainingsData(int lib, int Handle, TrainingsDataType iTDG_InfoNr) { return 0.0; }

	internal static bool bws(int lib, int Handle, TrainingsSetDataType iTGS_InfoNr) { return false; }

	internal static bool nativeErgoSetTrainingsData(int lib, int Handle, TrainingsSetDataType iTGS_InfoNr, double dWert) { return false; }

	internal static void nativeErgoSetCockpitFeedback(int lib, int Handle, bool standby)
	{
		lock (ergoDriver(lib).standby)
		{
			if (standby) ergoDriver(lib).standby.Add(Handle); else ergoDriver(lib).standby.Remove(Handle);
		}
	}

	internal static bool nativeErgoGetCockpitFeedback(int lib, int Handle)
	{
		lock (ergoDriver(lib).standby) { return ergoDriver(lib).standby.Contains(Handle); }
	}

	internal static bool nativeErgoLogin(int lib, int Handle, int iUser, int iOptionen) { return false; }

	internal static bool nativeErgoLogout(int lib, int Handle) { return false; }

	internal static TypeKursDaten nativeErgoGetWerte3(int lib, int Handle) { return TypeKursDaten.TKD_NONE; }

	internal static int nativeErgoGetWattUndPulsLength(int lib, int Handle) { return 0; }

	internal static int nativeErgoGetWattUndPulsMulti(int lib, int Handle, byte* Buffer, int maxDataLen) { return 0; }

	internal static int nativeErgoUpdateWattUndPuls(int lib, int Handle, byte* Buffer, int DataLen) { return 0; }

	internal static int nativeErgoGetWattUndPulsMultiDatei(int lib, int Handle, sbyte* psDatei, sbyte* Buffer, int maxDataLen) { return 0; }

	internal static int nativeErgoGetWattUndPulsMultiDateiNachricht(int lib, int Handle, sbyte* psDatei, sbyte* Buffer, int DataLen) { return 0; }

	internal static int nativeErgoSendKVData(int lib, int Handle, int iFunktion, int iParam) { return 0; }
}
