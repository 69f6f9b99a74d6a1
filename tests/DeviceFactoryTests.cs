using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GARVATRO.Database;
using GARVATRO.Device;
using GARVATRO.DeviceList;
using PELLERIX.BLE;
using Xunit;
using Common = GARVATRO.Device.Common;

namespace Tests
{
	/// <summary>
	/// A host's own factory: DeviceFactory's constructor is protected and publishes the new object as
	/// DeviceFactory.Instance, and its catalogue field is protected. Forget() lets the next Instance
	/// start a new factory (as when none was made yet).
	/// </summary>
	public class HostFactory : DeviceFactory
	{
		/// <summary>
		/// The protected base constructor runs before this body and already publishes this object
		/// as DeviceFactory.Instance. The catalogue is assigned only after that.
		/// </summary>
		public HostFactory(string deviceListZip)
		{
			deviceList = new DeviceList(deviceListZip);
		}

		public static void Forget()
		{
			// This only drops the reference and does not dispose the old factory. Call
			// killInstance first where its resources matter.
			instance = null;
		}
	}

	public class DeviceFactoryTests
	{
		[Fact]
		public void Licence_InitializeRefuses_AndInitializedGatesTheLibrary()
		{
			try
			{
				// initializeDevice always refuses here, so Initialized stays false. Each entry
				// point below must then fail with the same message before doing any work.
				Assert.Equal("This is not allowed!", Assert.Throws<Exception>(() => Common.initializeDevice()).Message);
				Assert.False(Common.Initialized);
				Assert.Equal("NOT INITIALIZED!", Assert.Throws<Exception>(() => new HostFactory("x.zip")).Message);
				Assert.Equal("NOT INITIALIZED!", Assert.Throws<Exception>(() => new DeviceList("x.zip")).Message);
				Assert.Equal("NOT INITIALIZED!", Assert.Throws<Exception>(() => new DeviceReader("COM1")).Message);
				Assert.Equal("NOT INITIALIZED!", Assert.Throws<Exception>(() => new PELLERIX.BrilaNo.ZalvevexDevice2(1, false)).Message);
				Assert.Equal("NOT INITIALIZED!", Assert.Throws<Exception>(() => Common.getBlueToothDevices()).Message);
				Assert.Equal("NOT INITIALIZED!", Assert.Throws<Exception>(() => Common.getBlueToothPort(1)).Message);
			}
			finally
			{
				// This runs even when an assertion fails, so the tests after this one are not left
				// behind the uninitialized check.
				BehindLicence.Enter();
			}
		}

		[Fact]
		public unsafe void Lifecycle_OneInstance_StartLoadsTheCatalogueBesideTheProgram_KillInstanceForgetsIt()
		{
			// Forget makes the first Instance below a new factory, so it reads the catalogue
			// written further down. killInstance with no factory must not throw.
			HostFactory.Forget();
			DeviceFactory.killInstance();                       // no factory yet: nothing happens
			Assert.Null(DeviceFactory.DeviceList);

			// Instance loads DeviceList.ZIP from the program's directory, so the file has to exist
			// before the first access to Instance.
			string zip = Path.Combine(AppContext.BaseDirectory, "DeviceList.ZIP");
			try
			{
				TestCatalogue.Make(zip);
				DeviceFactory f = DeviceFactory.Instance;
				Assert.Same(f, DeviceFactory.Instance);
				Assert.Same(f.getDeviceList(), DeviceFactory.DeviceList);
				Assert.True(f.getDeviceList().ListLoaded);
				Assert.Equal("Rad 200", DeviceFactory.DeviceList.getDeviceName(102));

				DeviceFactory.killInstance();                   // disposes and forgets the instance
				Assert.Null(DeviceFactory.DeviceList);
				Assert.True(f.getInterfaceErgo() == null);      // released once: a second Dispose releases nothing
				// A second Dispose and a killInstance with no factory left must both pass without
				// throwing.
				f.Dispose();
				DeviceFactory.killInstance();
				// Once killInstance has run, Instance builds a new factory rather than reviving
				// the old one.
				Assert.NotSame(f, DeviceFactory.Instance);
			}
			finally
			{
				// The catalogue is deleted even on failure. The check at the end depends on its
				// absence.
				File.Delete(zip);
			}
			HostFactory.Forget();
			Assert.False(DeviceFactory.Instance.getDeviceList().ListLoaded);   // no DeviceList.ZIP: an empty catalogue
		}

		[Fact]
		public void DemoDevice_HandlesAndIndexes()
		{
			// The shared instance may already hold devices added by other tests, so counts and
			// indices are taken relative to before.
			DeviceFactory f = DeviceFactory.Instance;
			int before = f.getDeviceCount();
			DeviceBase d = f.AddDemoDevice(101), e = f.AddDemoDevice(102);

			Assert.Equal(101, d.DeviceID);
			Assert.NotEqual(d.Handle, e.Handle);
			Assert.Equal(before + 2, f.getDeviceCount());
			Assert.Equal(new[] { d.Handle, e.Handle }, f.Devices.Skip(before).Select(x => x.Handle));
			Assert.Equal(e.Handle, f.getHandleByIndex(before + 1));
			Assert.True(f.getIsDemoByIndex(before));
			Assert.False(f.getIsGhostByIndex(before));
			// outside the list
			Assert.Equal(-1, f.getHandleByIndex(before + 2));
			// -1 is the handle reported for a missing index, and no device is ever registered
			// under it.
			Assert.Null(f.getDevice(-1));
			Assert.False(f.getIsDemoByIndex(-1));
		}

		[Fact]
		public unsafe void PerHandleState_EachHandleKeepsItsOwn_FreshAndUnknownHandlesGiveDefaults()
		{
			DeviceFactory f = DeviceFactory.Instance;
			// AddDemoDevice never handed out -5, so every call with it goes down the
			// unknown-handle path.
			int a = f.AddDemoDevice(1).Handle, b = f.AddDemoDevice(2).Handle, unknown = -5;
			f.setGear(a, 5); f.setUsedGear(a, 4); f.setTrainingStarted(a, true); f.setHeightDistance(a, 1.5);
			f.setLastSpeed(a, 20.5); f.setLastDistance(a, 3.25); f.setAtEnd(a, true); f.setLastOnlineStatus(a, 2);
			f.setLastTargetSpeed(a, 30); f.setLastTargetPitch(a, 4);
			f.setButtonState(a, true, false, true, false, true, false, 1);
			f.setOldButtonState(a, false, true, false, true, false, true, 2);
			f.setButtonPressStarts(a, Common.PanelKey.pkMinus, 77);
			f.setButtonCounters(a, 1, 2, 3, 4, 5, 6);
			f.setKREStates(a, 7, 8, 9);
			// Setting a value on an unknown handle is ignored; getGear(unknown) returns 0 below.
			f.setGear(unknown, 9);

			// Boxed values must match exactly, so the doubles are written as 30.0 and 4.0 and the
			// press starts as 77L and 0L. pkPlus was never set, so it gives 0L.
			Assert.Equal(new object[] { 5, 4, true, 1.5, 20.5, 3.25, true, 2, 30.0, 4.0, 77L, 0L },
				new object[] { f.getGear(a), f.getUsedGear(a), f.trainingStarted(a), f.getHeightDistance(a), f.getLastSpeed(a), f.getLastDistance(a),
					f.getAtEnd(a), f.getLastOnlineStatus(a), f.lastTargetSpeed(a), f.lastTargetPitch(a),
					f.getButtonPressStarts(a, Common.PanelKey.pkMinus), f.getButtonPressStarts(a, Common.PanelKey.pkPlus) });
			// The getters return their values through pointers, which is why the method is unsafe.
			bool b1, b2, b3, b4, b5, b6; int src, c1, c2, c3, c4, c5, c6, w, k, p;
			f.getButtonState(a, &b1, &b2, &b3, &b4, &b5, &b6, &src);
			Assert.Equal(new object[] { true, false, true, false, true, false, 1 }, new object[] { b1, b2, b3, b4, b5, b6, src });
			f.getOldButtonState(a, &b1, &b2, &b3, &b4, &b5, &b6, &src);
			Assert.Equal(new object[] { false, true, false, true, false, true, 2 }, new object[] { b1, b2, b3, b4, b5, b6, src });
			f.getButtonCounters(a, &c1, &c2, &c3, &c4, &c5, &c6);
			Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, new[] { c1, c2, c3, c4, c5, c6 });
			f.getKREStates(a, &w, &k, &p);
			Assert.Equal(new[] { 7, 8, 9 }, new[] { w, k, p });

			// a fresh device: gear 1, no target yet (-1), nothing else set
			Assert.Equal(new object[] { 1, 1, false, 0.0, false, 0, -1.0, -1.0 },
				new object[] { f.getGear(b), f.getUsedGear(b), f.trainingStarted(b), f.getHeightDistance(b), f.getAtEnd(b), f.getLastOnlineStatus(b), f.lastTargetSpeed(b), f.lastTargetPitch(b) });
			f.getButtonState(b, &b1, &b2, &b3, &b4, &b5, &b6, &src);
			Assert.False(b1 || b3 || b5);
			f.getKREStates(b, &w, &k, &p);
			Assert.Equal(new[] { 0, 0, 0 }, new[] { w, k, p });

			// an unknown handle: getters give 0, getKREStates zeroes its outputs, getButtonState leaves them
			Assert.Equal(new object[] { 0, 0, 0.0, 0.0, 0L }, new object[] { f.getGear(unknown), f.getGhostAutoPower(unknown), f.lastTargetSpeed(unknown), f.getHeightDistance(unknown), f.getButtonPressStarts(unknown, Common.PanelKey.pkMinus) });
			w = 1;
			f.getKREStates(unknown, &w, &k, &p);
			Assert.Equal(0, w);
			b1 = true;
			f.getButtonState(unknown, &b1, &b2, &b3, &b4, &b5, &b6, &src);
			Assert.True(b1);
		}

		[Fact]
		public void ReplayDevice_AnswersFromItsTrainingsPoints()
		{
			// The database is shared, so the user and trainings are new objects rather than a
			// clean store.
			DB db = TestDb.Shared();
			User user = new User(db);
			user.create("Ghost", db.getRoot());
			Training ride = new Training(db), empty = new Training(db);
			ride.create("Ride", user);
			empty.create("Empty", user);
			ride.addPoint(new TrainingData(db) { PointInTime = 0, Distance = 0.0, Gear = 3, AutoPower = 120 });
			ride.addPoint(new TrainingData(db) { PointInTime = 10, Distance = 0.1, Gear = 4, AutoPower = 150 });
			// The points are still queued, and AddGhostDevice reads the training at once, so the
			// queue is drained first.
			TestDb.WaitQueue(db);

			DeviceFactory f = DeviceFactory.Instance;
			int i = f.getDeviceCount();
			int g = f.AddGhostDevice(101, ride).Handle, none = f.AddGhostDevice(101, empty).Handle;

			Assert.True(f.getIsGhostByIndex(i));
			Assert.False(f.getIsDemoByIndex(i));
			// A ghost starts at its first point: gear 3 and auto power 120.
			Assert.Equal(3, f.getGear(g));
			Assert.Equal(3, f.getUsedGear(g));
			Assert.Equal(120, f.getGhostAutoPower(g));
			f.setGear(g, 7);                                    // the replay's gear comes from the training
			Assert.Equal(3, f.getGear(g));
			Assert.False(f.getAtEnd(g));
			Assert.Equal(0.0, f.getHeightDistance(g));
			// a training without points: no gear (-1), no auto power
			Assert.Equal(-1, f.getGear(none));
			Assert.Equal(0, f.getGhostAutoPower(none));
		}

		[Fact]
		public void ReplayDevice_MovesOnWhileStarted_HoldsWhileStopped_EndsAfterItsLastPoint()
		{
			DB db = TestDb.Shared();
			User user = new User(db);
			user.create("Ghost", db.getRoot());
			Training ride = new Training(db);
			ride.create("Seconds", user);
			for (int s = 0; s < 3; s++)                         // a point a second: gear 3 to 5
				ride.addPoint(new TrainingData(db) { PointInTime = s, Distance = s, Gear = 3 + s, AutoPower = 120 + s });
			TestDb.WaitQueue(db);

			DeviceFactory f = DeviceFactory.Instance;
			int g = f.AddGhostDevice(101, ride).Handle;
			f.setTrainingStarted(g, true);
			// Once the gear rises above 3, the replay has moved past its first point.
			Assert.True(SpinWait.SpinUntil(() => f.getGear(g) > 3, 10000));
			f.setTrainingStarted(g, false);
			int[] held = { f.getGear(g), f.getGhostAutoPower(g), (int)f.getHeightDistance(g) };
			// Each held value comes from one point s: gear 3+s, power 120+s, distance s. For gear
			// 4 the triple is {4, 121, 1}.
			Assert.Equal(new[] { held[0], 120 + held[0] - 3, held[0] - 3 }, held);   // all from one point
			Thread.Sleep(1500);                                 // longer than a point
			Assert.Equal(held, new[] { f.getGear(g), f.getGhostAutoPower(g), (int)f.getHeightDistance(g) });

			f.setTrainingStarted(g, true);
			Assert.True(SpinWait.SpinUntil(() => f.getAtEnd(g), 10000));
			// The last point, s = 2, gives gear 5, power 122 and distance 2.
			Assert.Equal(new[] { 5, 122, 2 }, new[] { f.getGear(g), f.getGhostAutoPower(g), (int)f.getHeightDistance(g) });
		}

		[Fact]
		public void Events_ReachTheirHandlers()
		{
			DeviceFactory f = DeviceFactory.Instance;
			List<string> got = new List<string>();
			KeyPanelEvent key = a => got.Add("key " + a.Handle + " " + a.Key + " " + a.Source);
			ControllerEvent controller = a => got.Add("controller " + a.Handle + " " + a.Key + " " + a.Value);
			CommunicationLogEvent log = (port, addr, inOut, msg) => got.Add("log " + port + " " + addr + " " + inOut + " " + msg);
			f.OnKeyPanel += key;
			f.OnController += controller;
			f.OnCommunicationLog += log;
			f.OnDeviceOnlineStatus = a => got.Add("online " + a.Handle + " " + a.Status);
			f.OnProgress = p => got.Add("progress " + p);
			f.OnSearchDeviceEnd = (r, port) => got.Add("end " + r + " " + port);
			f.OnSearchBTDeviceEnd = (r, addr, smart) => got.Add("btend " + r + " " + addr + " " + smart);
			try
			{
				f.emitKeyPanelEvent(new KeyPanelEventArgs(1, Common.KeySymbols.ksMENU, KeyEventSource.kesPanel));
				f.emitControllerEvent(new ControllerEventArgs(1, ControllerKeys.ckWheel, -2));
				f.emitDeviceOnlineStatus(new DeviceOnlineStatusEventArgs(1, 3));
				// The static notifi_ methods reach the handlers set on the instance.
				DeviceFactory.notifi_searchDeviceProgress(40);
				DeviceFactory.notifi_searchDeviceEnd(2, 5);
				// The address is printed in decimal, so 0x12AB shows as 4779.
				DeviceFactory.notifi_searchBTDeviceEnd(1, 0x12AB, true);
				f.emitCommunicationLog("COM3", 0, true, "ST");
				Assert.Equal(new[] { "key 1 ksMENU kesPanel", "controller 1 ckWheel -2", "online 1 3", "progress 40", "end 2 5", "btend 1 4779 True", "log COM3 0 True ST" }, got);

				f.OnKeyPanel -= key;
				f.OnController -= controller;
				f.OnCommunicationLog -= log;
				f.emitKeyPanelEvent(new KeyPanelEventArgs(1, Common.KeySymbols.ksESC, KeyEventSource.kesDevice));
				f.emitControllerEvent(new ControllerEventArgs(1, ControllerKeys.ckOk, 0));
				// Only the three += events were removed, and they deliver nothing now. The count
				// stays at 7.
				f.emitCommunicationLog("", 1, false, "x");
				Assert.Equal(7, got.Count);
			}
			finally
			{
				// Removing a handler that is already gone does nothing, so this is repeated here
				// for the early-failure path.
				f.OnKeyPanel -= key;
				f.OnController -= controller;
				f.OnCommunicationLog -= log;
				f.OnDeviceOnlineStatus = null;
				f.OnProgress = null;
				f.OnSearchDeviceEnd = null;
				f.OnSearchBTDeviceEnd = null;
			}
		}

		[Fact]
		public void DriverProbe_RunsIntoTheDriver_AndEndsThroughTheSearchEvents()
		{
			DeviceFactory f = DeviceFactory.Instance;
			ManualResetEventSlim ended = new ManualResetEventSlim();
			long found = 0;
			f.OnSearchBTDeviceEnd = (r, addr, smart) => { found = addr; ended.Set(); };
			try
			{
				// The call returns 0 at once. The outcome arrives later through
				// OnSearchBTDeviceEnd, carrying the probed address.
				Assert.Equal(0, f.checkBTBluetoothDevice(0x0012AB34CD56, false));
				Assert.True(ended.Wait(5000));
				Assert.Equal(0x0012AB34CD56, found);
				f.abortCheckBTDevice();                         // nothing running any more: harmless
			}
			finally
			{
				f.OnSearchBTDeviceEnd = null;
			}
		}

		[Fact]
		public void Ports_TheRegistryListsAreEmptyHere()
		{
			Assert.Empty(Common.getSerialPorts());
			Assert.Empty(Common.getSerialPortNumbers());
			Assert.Empty(Common.getBTSerialPorts());
			Assert.Empty(Common.getBlueToothPort(0x0012AB34CD56));
			Assert.Empty(DeviceFactory.Instance.panelPorts());
		}

		[Fact]
		public void BluetoothDiscovery_ListsTheClassicDevices_AndBLEWhenActivated()
		{
			// The variable is process-wide, so its earlier value is kept and restored afterwards.
			string before = Environment.GetEnvironmentVariable("BT_DEVICES");
			BLEPeripheral smart = new BLEPeripheral(0x112233445566, "Smart Bike");
			smart.AddService(BLEKETTLERDevice.ServiceUuid);
			smart.Register();
			try
			{
				// The entries are separated by ';', each written as hex address=name@number. Two
				// entries give two classic devices.
				Environment.SetEnvironmentVariable("BT_DEVICES", "0012AB34CD56=Console@50123;00AABBCCDDEE=Other@50124");
				List<Common.BTDevice> list = Common.getBlueToothDevices();
				Assert.Equal(new[] { "0012AB34CD56 Console False", "00AABBCCDDEE Other False" }, list.Select(d => d.PortAddress.ToString("X12") + " " + d.Name + " " + d.IsBTSmartDevice));

				// Registered BLE peripherals are listed only while this static flag is on, giving
				// one more device (3 in all).
				DeviceFactory.ActivateBTSmartDevices = true;
				list = Common.getBlueToothDevices();
				Assert.Equal(3, list.Count);
				Assert.Contains(list, d => d.PortAddress == 0x112233445566 && d.Name == "Smart Bike" && d.IsBTSmartDevice);
			}
			finally
			{
				// The static flag is reset, or every later discovery would include BLE devices.
				DeviceFactory.ActivateBTSmartDevices = false;
				smart.Unregister();
				Environment.SetEnvironmentVariable("BT_DEVICES", before);
			}
		}

		[Fact]
		public unsafe void DisplayCodes_AndHex()
		{
			// digits, look-alike letters, case-sensitive letters, blank for the rest and for bytes above 127
			Assert.Equal(new[] { 7, 0, 5, 23, 10, 15, 10, 10 }, "7OSAao ".Select(c => DisplayCharacter.ToCode((sbyte)c)).Append(DisplayCharacter.ToCode(-60)));
			byte[] bytes = { 0x0a, 0xff, 0x10 };
			// With the flag true the result gets a "0x" prefix, then two lowercase hex digits per
			// byte.
			Assert.Equal("0x0aff10", Common.toHex(bytes, true));
			Assert.Equal("", Common.toHex(new byte[0], false));
			// fixed pins the array so the pointer stays valid. The length 2 limits the output to
			// the first two bytes.
			fixed (byte* p = bytes)
				Assert.Equal("0x0aff", Common.toHex(p, 2));
		}
	}
}
