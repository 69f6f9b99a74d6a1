/*
 * Drives a "ghost" device, which replays a stored list of training points in place of live
 * readings, and holds the thin, mutex-guarded wrappers that pass ergometer calls on to a native
 * library. The ghost_* members take the same arguments as the device interface calls; many return
 * fixed values. ghost_tick adds the wall-clock time that has passed to each running device's
 * elapsed count and calls ghost_start, which walks forward from the device's current point and
 * copies the matching point into its readings. Training objects and point lists live on the
 * managed heap and are reached from the unmanaged GhostDevice through int handles resolved by
 * gcrootHandle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GARVATRO.Database;
using GARVATRO.Device;
using static GARVATRO.Device.Common;
using GhostDevice = GARVATRO.Device.InterfaceGhost.GhostDevice;

namespace GARVATRO.Device
{
	public partial struct InterfaceGhost
	{
		/// <summary>
		/// Each field sits at a fixed byte offset, so the struct can be reached and walked through
		/// raw GhostDevice pointers; doubles sit on 8-byte steps, and the gaps after CounterFirst,
		/// stopped and StartZeit are padding up to the next 8-byte offset.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		internal struct GhostDevice
		{
			[FieldOffset(0)] public DeviceType type;
			[FieldOffset(4)] public int id;
			[FieldOffset(8)] public int handle;
			/// <summary>
			/// Set to true by every point ghost_start applies and again when the replay reaches its
			/// end.
			/// </summary>
			[FieldOffset(12)] public bool CounterFirst;
			[FieldOffset(16)] public double Grade;
			[FieldOffset(24)] public double Power;
			[FieldOffset(32)] public double Speed;
			[FieldOffset(40)] public double AvgPower;
			[FieldOffset(48)] public double Distanz;
			[FieldOffset(56)] public double Kalorien;
			[FieldOffset(64)] public double Kalorienh;
			[FieldOffset(72)] public double WattStunden;
			[FieldOffset(80)] public double Hoehenmeter;
			[FieldOffset(88)] public double Energie;
			[FieldOffset(96)] public double MaxPower;
			[FieldOffset(104)] public double Neigung;
			[FieldOffset(112)] public double Watt;
			[FieldOffset(120)] public double kJ;
			[FieldOffset(128)] public double Puls;
			[FieldOffset(136)] public double RPM;
			[FieldOffset(144)] public double CurrentSpeed;
			[FieldOffset(152)] public double Strokes;
			[FieldOffset(160)] public double SPM;
			[FieldOffset(168)] public double Zeit;
			/// <summary>
			/// started and stopped share one 8-byte slot as two adjacent bytes; initDeviceValues
			/// leaves a device stopped, and ghost_tick only advances devices that are not stopped.
			/// </summary>
			[FieldOffset(176)] public bool started;
			[FieldOffset(177)] public bool stopped;
			/// <summary>
			/// When BufferedTime is above zero, initDeviceValues loads these four values into
			/// Distanz, Energie, Strokes and Zeit instead of leaving them at zero.
			/// </summary>
			[FieldOffset(184)] public double BufferedDist;
			[FieldOffset(192)] public double BufferedTime;
			[FieldOffset(200)] public double BufferedEnergy;
			[FieldOffset(208)] public double BufferedStrokes;
			/// <summary>
			/// Offsets taken from the point where a distance-based start begins; ghost_start
			/// subtracts them from each applied point's distance, time and energy.
			/// </summary>
			[FieldOffset(216)] public double StartStrecke;
			[FieldOffset(224)] public int StartZeit;
			[FieldOffset(232)] public double StartKJ;
			/// <summary>
			/// Only int handle indexes are stored here; the managed Training and
			/// List&lt;TrainingData&gt; are reached through gcrootHandle.
			/// </summary>
			[FieldOffset(240)] public TrainingRoot training;
			[FieldOffset(244)] public TrainingPointsRoot trainingProfile;
			/// <summary>
			/// Index into the point list of the last point ghost_start applied; ghost_getGear and
			/// ghost_getAutoPower read that point.
			/// </summary>
			[FieldOffset(248)] public int trainingProgress;
			/// <summary>
			/// The milliseconds the replay has run, not counting its stops (ghost_tick).
			/// </summary>
			[FieldOffset(252)] public int elapsed;
		}
	}

	/// <summary>
	/// Holds a handle index whose GCHandle target is the device's Training object.
	/// </summary>
	internal struct TrainingRoot
	{
		public int Handle;
	}

	internal struct TrainingPointsRoot
	{
		public int Handle;
	}
}

internal unsafe partial class Module1
{
	/// <summary>
	/// Each ergo_* wrapper holds the interface mutex only for the length of one native call, so
	/// calls on the same interface run one at a time.
	/// </summary>
	internal static bool ergo_login(InterfaceErgo* ergo, int Handle, int iUser, int iOptionen) {
		lockMutex((InterfaceBase*)ergo);
		bool result = nativeErgoLogin(ergo->m_LibHandle, Handle, iUser, iOptionen);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static bool ergo_logout(InterfaceErgo* ergo, int Handle) {
		lockMutex((InterfaceBase*)ergo);
		bool result = nativeErgoLogout(ergo->m_LibHandle, Handle);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static TypeKursDaten ergo_getWerte3(InterfaceErgo* ergo, int Handle) {
		lockMutex((InterfaceBase*)ergo);
		TypeKursDaten result = nativeErgoGetWerte3(ergo->m_LibHandle, Handle);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static int ergo_getWattUndPulsLength(InterfaceErgo* ergo, int Handle) {
		lockMutex((InterfaceBase*)ergo);
		int result = nativeErgoGetWattUndPulsLength(ergo->m_LibHandle, Handle);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	/// <summary>
	/// Buffer and maxDataLen are passed on unchanged, and the native result is returned as-is.
	/// </summary>
	internal static int ergo_getWattUndPulsMulti(InterfaceErgo* ergo, int Handle, byte* Buffer, int maxDataLen) {
		lockMutex((InterfaceBase*)ergo);
		int result = nativeErgoGetWattUndPulsMulti(ergo->m_LibHandle, Handle, Buffer, maxDataLen);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static int ergo_updateWattUndPuls(InterfaceErgo* ergo, int Handle, byte* Buffer, int DataLen) {
		lockMutex((InterfaceBase*)ergo);
		int result = nativeErgoUpdateWattUndPuls(ergo->m_LibHandle, Handle, Buffer, DataLen);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static int ergo_getWattUndPulsMultiDatei(InterfaceErgo* ergo, int Handle, sbyte* psDatei, sbyte* Buffer, int maxDataLen) {
		lockMutex((InterfaceBase*)ergo);
		int result = nativeErgoGetWattUndPulsMultiDatei(ergo->m_LibHandle, Handle, psDatei, Buffer, maxDataLen);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static int ergo_getWattUndPulsMultiDateiNachricht(InterfaceErgo* ergo, int Handle, sbyte* psDatei, sbyte* Buffer, int DataLen) {
		lockMutex((InterfaceBase*)ergo);
		int result = nativeErgoGetWattUndPulsMultiDateiNachricht(ergo->m_LibHandle, Handle, psDatei, Buffer, DataLen);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	internal static int ergo_sendKVData(InterfaceErgo* ergo, int Handle, int iFunktion, int iParam) {
		lockMutex((InterfaceBase*)ergo);
		int result = nativeErgoSendKVData(ergo->m_LibHandle, Handle, iFunktion, iParam);
		unlockMutex((InterfaceBase*)ergo);
		return result;
	}

	/// <summary>
	/// Requires that the training root has been set up by initTrainingRoot and filled by
	/// setTraining; until then the handle target is null.
	/// </summary>
	internal static Training getTraining(GhostDevice* g) {
		return getTrainingTarget(&g->training);
	}

	internal static void setType(GhostDevice* g, DeviceType type) {
		g->type = type;
	}

	internal static void setHandle(GhostDevice* g, int handle) {
		g->handle = handle;
	}

	internal static void setId(GhostDevice* g, int id) {
		g->id = id;
	}

	internal static int getId(GhostDevice* g) {
		return g->id;
	}

	internal static DeviceType getType(GhostDevice* g) {
		return g->type;
	}

	internal static int getHandle(GhostDevice* g) {
		return g->handle;
	}

	internal static bool isStarted(GhostDevice* g) {
		return g->started;
	}

	internal static bool isStopped(GhostDevice* g) {
		return g->stopped;
	}

	internal static void setStarted(GhostDevice* g, bool started) {
		g->started = started;
	}

	internal static void setStopped(GhostDevice* g, bool stopped) {
		g->stopped = stopped;
	}

	internal static double getGrade(GhostDevice* g) {
		return g->Grade;
	}

	internal static double getPower(GhostDevice* g) {
		return g->Power;
	}

	internal static double getSpeed(GhostDevice* g) {
		return g->Speed;
	}

	internal static double getAvgPower(GhostDevice* g) {
		return g->AvgPower;
	}

	internal static double getDistanz(GhostDevice* g) {
		return g->Distanz;
	}

	internal static double getKalorien(GhostDevice* g) {
		return g->Kalorien;
	}

	internal static double getKalorienh(GhostDevice* g) {
		return g->Kalorienh;
	}

	internal static double getWattStunden(GhostDevice* g) {
		return g->WattStunden;
	}

	internal static double getHoehenmeter(GhostDevice* g) {
		return g->Hoehenmeter;
	}

	internal static double getEnergie(GhostDevice* g) {
		return g->Energie;
	}

	internal static double getMaxPower(GhostDevice* g) {
		return g->MaxPower;
	}

	internal static double getNeigung(GhostDevice* g) {
		return g->Neigung;
	}

	internal static double getWatt(GhostDevice* g) {
		return g->Watt;
	}

	internal static double getkJ(GhostDevice* g) {
		return g->kJ;
	}

	internal static double getPuls(GhostDevice* g) {
		return g->Puls;
	}

	internal static double getRPM(GhostDevice* g) {
		return g->RPM;
	}

	internal static double getCurrentSpeed(GhostDevice* g) {
		return g->CurrentSpeed;
	}

	internal static double getStrokes(GhostDevice* g) {
		return g->Strokes;
	}

	internal static double getSPM(GhostDevice* g) {
		return g->SPM;
	}

	internal static double getZeit(GhostDevice* g) {
		return g->Zeit;
	}

	internal static bool getCounterFirst(GhostDevice* g) {
		return g->CounterFirst;
	}

	internal static void updateGrade(GhostDevice* g, double d) {
		g->Grade = d;
	}

	internal static void updatePower(GhostDevice* g, double d) {
		g->Power = d;
	}

	internal static void updateSpeed(GhostDevice* g, double d) {
		g->Speed = d;
	}

	internal static void updateAvgPower(GhostDevice* g, double d) {
		g->AvgPower = d;
	}

	internal static void updateDistanz(GhostDevice* g, double distanz) {
		g->Distanz = distanz;
	}

	internal static void updateEnergie(GhostDevice* g, double energie) {
		g->Energie = energie;
	}

	internal static void updateMaxPower(GhostDevice* g, double d) {
		g->MaxPower = d;
	}

	internal static void updateNeigung(GhostDevice* g, double d) {
		g->Neigung = d;
	}

	internal static void updateWatt(GhostDevice* g, double d) {
		g->Watt = d;
	}

	internal static void updatePuls(GhostDevice* g, double d) {
		g->Puls = d;
	}

	internal static void updateRPM(GhostDevice* g, double d) {
		g->RPM = d;
	}

	internal static void updateCurrentSpeed(GhostDevice* g, double d) {
		g->CurrentSpeed = d;
	}

	internal static void updateStrokes(GhostDevice* g, double strokes) {
		g->Strokes = strokes;
	}

	internal static void updateSPM(GhostDevice* g, double d) {
		g->SPM = d;
	}

	internal static void updateZeit(GhostDevice* g, double zeit) {
		g->Zeit = zeit;
	}

	internal static void setCounterFirst(GhostDevice* g, bool counterFirst) {
		g->CounterFirst = counterFirst;
	}

	internal static void setBufferedDist(GhostDevice* g, double dist) {
		g->BufferedDist = dist;
	}

	internal static void setBufferedTime(GhostDevice* g, double time) {
		g->BufferedTime = time;
	}

	internal static void setBufferedEnergy(GhostDevice* g, double energy) {
		g->BufferedEnergy = energy;
	}

	internal static void setBufferedStrokes(GhostDevice* g, double strokes) {
		g->BufferedStrokes = strokes;
	}

	internal static int getProgress(GhostDevice* g) {
		return g->trainingProgress;
	}

	internal static void setProgress(GhostDevice* g, int pos) {
		g->trainingProgress = pos;
	}

	internal static double getStartStrecke(GhostDevice* g) {
		return g->StartStrecke;
	}

	internal static void setStartStrecke(GhostDevice* g, double v) {
		g->StartStrecke = v;
	}

	internal static int getStartZeit(GhostDevice* g) {
		return g->StartZeit;
	}

	internal static void setStartZeit(GhostDevice* g, int v) {
		g->StartZeit = v;
	}

	internal static double getStartKJ(GhostDevice* g) {
		return g->StartKJ;
	}

	internal static void setStartKJ(GhostDevice* g, double v) {
		g->StartKJ = v;
	}

	/// <summary>
	/// Key, feedback and exit calls exist to fill the device interface; a ghost has no keys or
	/// cockpit, so they do nothing or report false.
	/// </summary>
	internal static void ghost_keyDown(InterfaceGhost* interfaceHandle, int handle, int key) {
	}

	internal static void ghost_keyUp(InterfaceGhost* interfaceHandle, int handle, int key) {
	}

	internal static bool ghost_isKeyPressed(InterfaceGhost* interfaceHandle, int handle, int key) {
		return false;
	}

	internal static void ghost_setCockpitFeedback(InterfaceGhost* interfaceHandle, int Handle, bool standby) {
	}

	internal static bool ghost_getCockpitFeedback(InterfaceGhost* interfaceHandle, int Handle) {
		return false;
	}

	internal static void ghost_exit(InterfaceGhost* interfaceHandle) {
	}

	internal static bool ghost_cockpit_requestProtocol(InterfaceGhost* interfaceHandle, sbyte* filename) {
		// Walks to the terminating zero byte to measure the name; for "ab" followed by a zero, end
		// - filename is 2.
		sbyte* end = filename;
		while (*end != 0) {
			end++;
		}
		// The protocol file name is built from exactly that many bytes, without the terminator.
		std.basic_string_char.basic_string(&interfaceHandle->m_ProtocolFile, filename, (uint)(end - filename));
		return true;
	}

	internal static bool ghost_cockpit_requestSimpleProtocol(InterfaceGhost* interfaceHandle, sbyte* filename) {
		return true;
	}

	/// <summary>
	/// Takes and releases the mutex with nothing in between, so the call waits until no other
	/// holder is inside and then reports success.
	/// </summary>
	internal static bool ghost_cockpit_requestRemoteControl(InterfaceGhost* interfaceHandle) {
		lockMutex((InterfaceBase*)interfaceHandle);
		unlockMutex((InterfaceBase*)interfaceHandle);
		return true;
	}

	internal static int ghost_init(InterfaceGhost* interfaceHandle) {
		return 0;
	}

	internal static int ghost_getVersion(InterfaceGhost* interfaceHandle) {
		return 5;
	}

	internal static int ghost_bindMulti(InterfaceGhost* interfaceHandle, int Port, bool biOnlyComTest) {
		return 0;
	}

	internal static sbyte* ghost_name(InterfaceGhost* interfaceHandle, int Handle) {
		return null;
	}

	internal static int ghost_getId(InterfaceGhost* interfaceHandle, int index) {
		return 0;
	}

	internal static int ghost_getHandle(InterfaceGhost* interfaceHandle, int Port, int GeraeteID) {
		return 0;
	}

	/// <summary>
	/// resetDevice runs with the interface mutex held.
	/// </summary>
	internal static void ghost_reset(InterfaceGhost* interfaceHandle, int Handle) {
		lockMutex((InterfaceBase*)interfaceHandle);
		resetDevice(interfaceHandle, Handle);
		unlockMutex((InterfaceBase*)interfaceHandle);
	}

	internal static bool ghost_getErrorState(InterfaceGhost* interfaceHandle, int Handle) {
		return false;
	}

	internal static int ghost_unbindMulti(InterfaceGhost* interfaceHandle, int Port, bool biOnlyComTest) {
		return 0;
	}

	internal static void ghost_GeraeteBelegung(InterfaceGhost* interfaceHandle, int Handle, int Port, int TasterInfos) {
	}

	internal static void ghost_clearErrorState(InterfaceGhost* interfaceHandle, int Handle) {
	}

	internal static int ghost_deviceCount(InterfaceGhost* interfaceHandle) {
		lockMutex((InterfaceBase*)interfaceHandle);
		// Pointer subtraction on GhostDevice* counts elements, not bytes: pointers three structs
		// apart give 3.
		int count = (int)(interfaceHandle->m_DevicesLast - interfaceHandle->m_DevicesFirst);
		unlockMutex((InterfaceBase*)interfaceHandle);
		return count;
	}

	/// <summary>
	/// Leaves every button and source output untouched and reports that no values were read.
	/// </summary>
	internal static bool ghost_getWerte2(InterfaceGhost* interfaceHandle, int Handle, bool* Button1, bool* Button2, bool* Button3, bool* Button4, bool* Button5, bool* Button6, int* source) {
		return false;
	}

	internal static TypeKursDaten ghost_getWerte3(InterfaceGhost* interfaceHandle, int Handle) {
		return TypeKursDaten.TKD_NONE;
	}

	internal static int ghost_getWattUndPulsLength(InterfaceGhost* interfaceHandle, int Handle) {
		return 0;
	}

	internal static int ghost_getWattUndPulsMulti(InterfaceGhost* interfaceHandle, int Handle, byte* Buffer, int maxDataLen) {
		return 0;
	}

	internal static int ghost_updateWattUndPuls(InterfaceGhost* interfaceHandle, int Handle, byte* Buffer, int DataLen) {
		return 0;
	}

	internal static int ghost_getWattUndPulsMultiDatei(InterfaceGhost* interfaceHandle, int Handle, sbyte* psDatei, sbyte* Buffer, int maxDataLen) {
		return 0;
	}

	internal static int ghost_getWattUndPulsMultiDateiNachricht(InterfaceGhost* interfaceHandle, int Handle, sbyte* psDatei, sbyte* Buffer, int DataLen) {
		return 0;
	}

	internal static double ghost_getHRMReconnectInterval(InterfaceGhost* interfaceHandle) {
		return 0.1;
	}

	/// <summary>
	/// Reports 1 only for function 2 and 0 for every other function; iParam is not used.
	/// </summary>
	internal static int sendKVData(InterfaceGhost* interfaceHandle, int Handle, int iFunktion, int iParam) {
		return iFunktion == 2 ? 1 : 0;
	}

	/// <summary>
	/// Pausing or resuming a replay; an unknown handle changes nothing.
	/// </summary>
	internal static void ghost_stopTest(InterfaceGhost* interfaceHandle, int handle, bool stopped) {
		lockMutex((InterfaceBase*)interfaceHandle);
		GhostDevice* dev = getDeviceByHandle(interfaceHandle, handle);
		if (dev != null) {
			setStopped(dev, stopped);
			if (!stopped) {
				// On resume the shared interface time is set to now, so the next ghost_tick does
				// not count the paused interval toward elapsed.
				interfaceHandle->time = (int)GetTickCount();
			}
		}
		unlockMutex((InterfaceBase*)interfaceHandle);
	}

	/// <summary>
	/// The replay clock, run by the trigger thread: each device that is not stopped runs on by the
	/// milliseconds since the interface time and is positioned at its whole seconds run (the unit of
	/// PointInTime). The interface time then moves on, so a stopped device holds where it is.
	/// </summary>
	internal static void ghost_tick(InterfaceGhost* interfaceHandle) {
		lockMutex((InterfaceBase*)interfaceHandle);
		int now = (int)GetTickCount();
		// Devices lie next to one another in memory from m_DevicesFirst up to, but not including,
		// m_DevicesLast.
		for (GhostDevice* dev = interfaceHandle->m_DevicesFirst; dev < interfaceHandle->m_DevicesLast; dev++) {
			if (!dev->stopped) {
				// Example: interface time 1000, now 1250 and elapsed 4800 give elapsed 5050, so
				// the device is positioned at 5050 / 1000 = 5 whole seconds.
				dev->elapsed += now - interfaceHandle->time;
				// ghost_start takes no lock of its own and runs here under the mutex held by the
				// tick; -1 asks for time-based positioning with no start distance.
				ghost_start(interfaceHandle, dev->handle, dev->elapsed / 1000, -1);
			}
		}
		// Moving the interface time on even when every device is stopped keeps the next delta down
		// to one tick.
		interfaceHandle->time = now;
		unlockMutex((InterfaceBase*)interfaceHandle);
	}

	/// <summary>
	/// Reads the flag without the mutex; an unknown handle counts as not stopped.
	/// </summary>
	internal static bool ghost_isStopped(InterfaceGhost* interfaceHandle, int handle) {
		GhostDevice* dev = getDeviceByHandle(interfaceHandle, handle);
		if (dev != null)
		{
			return dev->stopped;
		}
		return false;
	}

	/// <summary>
	/// Clears every reading and leaves the device not started and stopped, so ghost_tick will not
	/// move it until ghost_stopTest resumes it.
	/// </summary>
	internal static void initDeviceValues(GhostDevice* d) {
		d->Grade = 0;
		d->Power = 0;
		d->Speed = 0;
		d->AvgPower = 0;
		d->Distanz = 0;
		d->Kalorien = 0;
		d->Kalorienh = 0;
		d->WattStunden = 0;
		d->Hoehenmeter = 0;
		d->Energie = 0;
		d->MaxPower = 0;
		d->Neigung = 0;
		d->Watt = 0;
		d->kJ = 0;
		d->Puls = 0;
		d->RPM = 0;
		d->CurrentSpeed = 0;
		d->Strokes = 0;
		d->SPM = 0;
		d->Zeit = 0;
		d->CounterFirst = false;
		d->stopped = true;
		d->started = false;

		// A device with buffered time resumes from the buffered distance, energy, strokes and time
		// rather than from zero.
		if (d->BufferedTime > 0)
		{
			d->Distanz = d->BufferedDist;
			d->Energie = d->BufferedEnergy;
			d->Strokes = d->BufferedStrokes;
			d->Zeit = d->BufferedTime;
		}
	}

	/// <summary>
	/// Both roots must already hold targets, because accessPoints would return null for a points
	/// root still pointing at nothing.
	/// </summary>
	internal static void setTraining(GhostDevice* g, Training tdata) {
		assignTraining(&g->training, tdata);
		List<TrainingData> points = tdata.getPoints();
		for (int i = 0; i < points.Count; i++) {
			// Each point is added as a new TrainingData built from the source point, appended
			// after whatever the profile list already holds.
			accessPoints(&g->trainingProfile).Add(new TrainingData(points[i]));
		}
		// Progress goes back to the first point, so the next ghost_start begins its search at
		// index 1.
		g->trainingProgress = 0;
	}

	/// <summary>
	/// Any index outside 0 to Count - 1, including -1 or one past the end, gives null; ghost_start
	/// relies on that null to stop its walks.
	/// </summary>
	internal static TrainingData getDevicePoint(GhostDevice* g, int index) {
		if (index >= 0 && index < accessPoints(&g->trainingProfile).Count) {
			return getPointsTarget(&g->trainingProfile)[index];
		}
		return null;
	}

	internal static int ghost_getGear(InterfaceGhost* interfaceHandle, int handle) {
		GhostDevice* dev = getDeviceByHandle(interfaceHandle, handle);
		if (dev != null) {
			// The gear comes from the last applied point; -1 means no device or no applied point.
			TrainingData point = getDevicePoint(dev, dev->trainingProgress);
			if (point != null) {
				return point.Gear;
			}
		}
		return -1;
	}

	internal static int ghost_getAutoPower(InterfaceGhost* interfaceHandle, int handle) {
		GhostDevice* dev = getDeviceByHandle(interfaceHandle, handle);
		if (dev != null) {
			TrainingData point = getDevicePoint(dev, dev->trainingProgress);
			if (point != null) {
				return point.AutoPower;
			}
		}
		return 0;
	}

	/// <summary>
	/// Positions the replay of one device at time seconds, or, when startDistance is above -1, at
	/// that distance into the training first and then time seconds past it. On success the device's
	/// readings are copied from the chosen point; when no point is left the device is stopped and
	/// marked at its end.
	/// </summary>
	internal static void ghost_start(InterfaceGhost* interfaceHandle, int handle, int time, double startDistance) {
		GhostDevice* dev = getDeviceByHandle(interfaceHandle, handle);
		if (dev != null) {
			TrainingData point = null;
			try {
				dev->Zeit = time;
				// -1 means no start distance, so the distance offset stays at zero.
				double s = startDistance > -1 ? startDistance : 0.0;
				dev->StartStrecke = s;
				dev->StartZeit = 0;
				dev->StartKJ = 0.0;
				int pos = getProgress(dev);
				pos++;
				// The search always starts just after the last applied point and never from index
				// 0, so positions only move forward apart from the single step back below.
				point = getDevicePoint(dev, pos);
				if (point != null) {
					// A negative start position in the training counts as zero.
					double startPosition = getTraining(dev).StartPosition;
					if (startPosition < 0) {
						startPosition = 0;
					}
					// Example: startDistance 2.5 with StartPosition 0.5 gives 2.0; if the first
					// point beyond 2.0 has PointInTime 120 and Energy 30, StartZeit becomes 120
					// and StartKJ 30.
					if (startDistance > -1) {
						startDistance = startDistance - startPosition;
						dev->StartStrecke = startDistance;
						while (point != null) {
							if (point.Distance > startDistance) {
								dev->StartZeit = point.PointInTime;
								dev->StartKJ = point.Energy;
								break;
							}
							pos++;
							point = getDevicePoint(dev, pos);
						}
					}
					// If the distance search ran past the last point, point is null here. The
					// resulting exception is caught below, and the replay is treated as finished.
					if (dev->StartZeit + dev->Zeit < point.PointInTime) {
						// The first candidate lies after the target time, so the walk goes back to
						// the point applied last time, which may still be the one to show.
						pos--;
						point = getDevicePoint(dev, pos);
					}
					// Moves forward to the first point whose time is not before the target.
					// Example: target 5 and points at times 4, 5 and 6 give the point at 5,
					// because 5 > 5 fails.
					while (point != null) {
						if (!(dev->StartZeit + dev->Zeit > point.PointInTime)) {
							break;
						}
						pos++;
						point = getDevicePoint(dev, pos);
					}
					if (point != null) {
						dev->CurrentSpeed = point.Speed;
						dev->Neigung = point.Grade;
						dev->Grade = point.Grade;
						// For the rowing device type the brake level is reported as both Power and
						// Watt.
						if (dev->type == DeviceType.dtRuderGeraet) {
							dev->Power = point.BrakeLevel;
						}
						else {
							dev->Power = point.Power;
						}
						dev->Speed = point.Speed;
						// Distance and energy are given relative to the start offsets and
						// multiplied by 1000; the height lookup receives the unscaled distance
						// difference.
						dev->Distanz = (point.Distance - dev->StartStrecke) * 1000.0;
						DeviceFactory.Instance.setHeightDistance(dev->handle, point.Distance - dev->StartStrecke);
						dev->Energie = (point.Energy - dev->StartKJ) * 1000.0;
						dev->MaxPower = point.MaxPower;
						if (dev->type == DeviceType.dtRuderGeraet) {
							dev->Watt = point.BrakeLevel;
						}
						else {
							dev->Watt = point.Power;
						}
						dev->Puls = point.Pulse;
						dev->RPM = point.RPM;
						dev->SPM = point.StrokesPerMinute;
						dev->AvgPower = point.AvPower;
						dev->Strokes = point.Strokes;
						// Zeit is set to the applied point's own time less StartZeit, not to the
						// requested time.
						dev->Zeit = point.PointInTime - dev->StartZeit;
						setProgress(dev, pos);
						setCounterFirst(dev, true);
					}
				}
			}
			catch (Exception) {
				// Any exception while positioning, such as the null point after an exhausted
				// distance search, is treated as having no point left.
				point = null;
			}
			// At the end the device is stopped, so ghost_tick stops advancing it, and the factory
			// is told the replay is at its end.
			if (point == null) {
				dev->stopped = true;
				DeviceFactory.Instance.setAtEnd(dev->handle, true);
				dev->CounterFirst = true;
			}
		}
	}

	internal static TrainingRoot* initTrainingRoot(TrainingRoot* root) {
		// Allocates a GCHandle with no target and keeps only its index; assignTraining sets the
		// target later.
		root->Handle = gcrootIndex(GCHandle.Alloc(null));
		return root;
	}

	/// <summary>
	/// Frees the handle and clears the index.
	/// </summary>
	internal static void freeTrainingRoot(TrainingRoot* root) {
		GCHandle h = gcrootHandle(root->Handle);
		h.Free();
		root->Handle = 0;
	}

	/// <summary>
	/// Replaces the handle's target, so the root then refers to t.
	/// </summary>
	internal static TrainingRoot* assignTraining(TrainingRoot* root, Training t) {
		GCHandle h = gcrootHandle(root->Handle);
		h.Target = t;
		return root;
	}

	internal static Training getTrainingTarget(TrainingRoot* root) {
		GCHandle h = gcrootHandle(root->Handle);
		return (Training)h.Target;
	}

	internal static TrainingPointsRoot* initPointsRoot(TrainingPointsRoot* root) {
		root->Handle = gcrootIndex(GCHandle.Alloc(null));
		return root;
	}

	internal static void freePointsRoot(TrainingPointsRoot* root) {
		GCHandle h = gcrootHandle(root->Handle);
		h.Free();
		root->Handle = 0;
	}

	internal static TrainingPointsRoot* assignPoints(TrainingPointsRoot* root, List<TrainingData> t) {
		GCHandle h = gcrootHandle(root->Handle);
		h.Target = t;
		return root;
	}

	internal static List<TrainingData> getPointsTarget(TrainingPointsRoot* root) {
		GCHandle h = gcrootHandle(root->Handle);
		return (List<TrainingData>)h.Target;
	}

	/// <summary>
	/// Resolves the handle the same way as getPointsTarget; getDevicePoint uses this one for the
	/// count and getPointsTarget for the element.
	/// </summary>
	internal static List<TrainingData> accessPoints(TrainingPointsRoot* root) {
		GCHandle h = gcrootHandle(root->Handle);
		return (List<TrainingData>)h.Target;
	}
}
