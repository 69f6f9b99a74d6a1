using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using GARVATRO.Device;
using PELLERIX.BLE;
using Xunit;
using K = PELLERIX.BLE.BLEKETTLERDevice;

namespace Tests
{
	/// <summary>
	/// The BLE smart bike and heart-rate sensors, played by the test through the BLE stand-in's
	/// device side (BLEPeripheral).
	/// </summary>
	public class BleTests : IDisposable
	{
		const long BikeAddress = 0xC3F5A7B8E9D0;
		readonly List<BLEPeripheral> played = new List<BLEPeripheral>();
		BLEPeripheral.Service bikeService, bikeHr, bikeInfo;

		public void Dispose()
		{
			played.ForEach(p => p.Unregister());
		}

		static BLEUUID U(BLE_17.UUIDs u) { return BLEUUID.FromShort((ushort)u); }
		static byte[] T(string s) { return Encoding.UTF8.GetBytes(s); }
		static byte[] S(int v) { return BitConverter.GetBytes((short)v); }
		static int Short(BLEPeripheral.Service s, BLEUUID u) { return BitConverter.ToInt16(s[u].Value, 0); }

		static void WaitUntil(Func<bool> condition)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(sw.ElapsedMilliseconds < 5000, "timed out");
				Thread.Sleep(10);
			}
		}

		BLEPeripheral Play(long address, string name)
		{
			BLEPeripheral p = new BLEPeripheral(address, name);
			played.Add(p);
			return p;
		}

		static BLEPeripheral.Service AddInfo(BLEPeripheral p, string model, string serial, string hw, string fw, string sw)
		{
			BLEPeripheral.Service dis = p.AddService(U(BLE_17.UUIDs.DeviceInformation));
			dis.Add(U(BLE_17.UUIDs.ManufacturerNameString), T("Acme"));
			dis.Add(U(BLE_17.UUIDs.ModelNumberString), T(model));
			dis.Add(U(BLE_17.UUIDs.SerialNumberString), T(serial));
			dis.Add(U(BLE_17.UUIDs.HardwareRevisionString), T(hw));
			dis.Add(U(BLE_17.UUIDs.FirmwareRevisionString), T(fw));
			dis.Add(U(BLE_17.UUIDs.SoftwareRevisionString), T(sw));
			return dis;
		}

		static BLEPeripheral.Service AddHeartRate(BLEPeripheral p)
		{
			BLEPeripheral.Service hr = p.AddService(U(BLE_17.UUIDs.HeartRate));
			hr.Add(U(BLE_17.UUIDs.HearRateMeasurement), new byte[] { 0, 0 });
			hr.Add(U(BLE_17.UUIDs.BodySensorLocation), new byte[] { 1 });
			return hr;
		}

		/// <summary>A smart bike: device information (model → CA, serial, hardware → ID, software → VE), its own service, heart rate.</summary>
		BLEPeripheral Bike(string softwareRevision = "1.02.0034.5")
		{
			BLEPeripheral bike = Play(BikeAddress, "SmartBike");
			bikeInfo = AddInfo(bike, "0471", "SN123456", "RZ", "F1", softwareRevision);
			bikeService = bike.AddService(K.ServiceUuid);
			bikeService.Add(K.DeviceNameUuid, T("SmartBike 1"));
			bikeService.Add(K.DeviceTypeUuid, T("E7"));
			bikeService.Add(K.SecuredCommandUuid, new byte[1]);
			foreach (BLEUUID u in new[] { K.RPMUuid, K.PowerUuid, K.CurrentPowerUuid, K.BrakeLevelUuid, K.CurrentSpeedUuid })
				bikeService.Add(u, S(0));
			bikeService.Add(K.StatusFlagsUuid, new byte[4]);
			bikeService.Add(K.ButtonsUuid, new byte[6]);
			bikeHr = AddHeartRate(bike);
			return bike;
		}

		static string Ask(BTSmartDevice bike, string command)
		{
			bike.WriteFile(command + "\r\n");
			return bike.ReadFile();
		}

		static string[] Fields(BTSmartDevice bike, string command)
		{
			return Ask(bike, command).TrimEnd().Split('\t');
		}

		[Fact]
		public void SmartBikeDiscovery_ListsRegisteredBikesOnly()
		{
			Bike().Register();
			BLEPeripheral belt = Play(0xE1D2C3B4A596, "HR Belt");
			AddHeartRate(belt);
			belt.Register();

			List<Common.BTDevice> found = BTSmartDevice.GetBLEDevices();

			Assert.Single(found);
			Assert.Equal(BikeAddress, found[0].PortAddress);
			Assert.Equal("SmartBike", found[0].Name);
			Assert.True(found[0].IsBTSmartDevice);
		}

		[Fact]
		public void SmartBike_AnswersTheSerialProtocolFromItsValues()
		{
			Bike().Register();
			BTSmartDevice bike = new BTSmartDevice(BikeAddress);
			using (bike)
			{
				WaitUntil(() => bike.InitDone);
				Assert.Equal(25, Short(bikeService, K.PowerUuid));
				Assert.Equal(1, Short(bikeService, K.BrakeLevelUuid));
				Assert.Equal("SmartBike 1", bike.BTDeviceName);

				Assert.Equal("RZE710200345\r\n", Ask(bike, "ID"));
				Assert.Equal("RZE7\tSmartBike 1\r\n", Ask(bike, "KI"));
				Assert.Equal("0471\r\n", Ask(bike, "CA"));
				Assert.Equal("10200345\r\n", Ask(bike, "VE"));
				Assert.Equal("SN123456\r\n", Ask(bike, "SN"));
				Assert.Equal("ACK\r\n", Ask(bike, "RS"));
				Assert.Equal("ACK\r\n", Ask(bike, "CM"));

				bike.NormSpeed60RPM = 30.0;
				bike.KJFactor = 1000.0;
				bikeService[K.RPMUuid].Notify(S(600));                  // 60.0 rpm
				bikeService[K.CurrentPowerUuid].Notify(S(118));
				bikeHr[U(BLE_17.UUIDs.HearRateMeasurement)].Notify(new byte[] { 1, 130, 0 }); // 16 bit, little-endian
				WaitUntil(() => Short(bikeService, K.CurrentSpeedUuid) == 300);             // 30 km/h written to the bike

				string[] st = Fields(bike, "ST");
				Assert.Equal(new[] { "130", "60", "300", "025", "118" }, new[] { st[0], st[1], st[2], st[4], st[7] });
				WaitUntil(() => Fields(bike, "ST")[5] != "0");                                // energy: KJFactor * current power * time
				Assert.Equal("150", Fields(bike, "PW150")[4]);
				WaitUntil(() => Short(bikeService, K.PowerUuid) == 150);
				bikeService[K.StatusFlagsUuid].Notify(new byte[] { 1, 0, 0, 0 });
				Assert.Equal(new[] { "511", "130" }, Fields(bike, "ES1")[3..5]);
				Assert.Equal("ACK\r\n", Ask(bike, "BR5"));

				bikeService[K.ButtonsUuid].Notify(new byte[] { 0x01, 0, 0, 0, 0, 0x80 });
				Assert.Equal("010000000080 1\r\n", Ask(bike, "KRE"));

				bike.SpeedOverride = 255;
				WaitUntil(() => Short(bikeService, K.CurrentSpeedUuid) == 255);              // 25.5 km/h
				bike.setStandby(true);
			}
			Assert.False(bike.InitDone);
			Assert.Empty(Ask(bike, "ID"));
		}

		[Fact]
		public void SmartBike_Rules_PwOnlyInCm_Es1Flags_KreOnlyNew_ShortCommands()
		{
			Bike().Register();
			using (BTSmartDevice bike = new BTSmartDevice(BikeAddress))
			{
				WaitUntil(() => bike.InitDone);

				Assert.Equal("025", Fields(bike, "PW200")[4]);          // outside CM the target stays
				bike.WriteFile("ID");                                   // two characters: an empty reply
				Assert.Equal("", bike.ReadFile());
				Assert.Equal("ERROR\r\n", Ask(bike, "XY"));

				bikeService[K.StatusFlagsUuid].Notify(new byte[] { 3, 0, 0, 0 });
				Assert.Equal("0", Fields(bike, "ES1")[3]);             // bit 1 wins over bit 0

				Assert.Equal("000000000000 0\r\n", Ask(bike, "KRE")); // nothing notified yet
				bikeService[K.ButtonsUuid].Notify(new byte[] { 0x10 });
				Assert.Equal("100000000000 1\r\n", Ask(bike, "KRE"));
				Assert.Equal("100000000000 0\r\n", Ask(bike, "KRE"));
			}
		}

		[Fact]
		public void SmartBike_ShortSoftwareRevision_StillConnects()
		{
			Bike("2.1").Register();
			using (BTSmartDevice bike = new BTSmartDevice(BikeAddress))
			{
				WaitUntil(() => bike.InitDone);
				Assert.Equal("21\r\n", Ask(bike, "VE"));
			}
		}

		[Fact]
		public void SmartBike_RefusingTheSecuredCommand_DoesNotInit()
		{
			Bike().Register();
			bikeService[K.SecuredCommandUuid].RefuseWrites = true;
			using (BTSmartDevice bike = new BTSmartDevice(BikeAddress))
			{
				Thread.Sleep(300);
				Assert.False(bike.InitDone);
				Assert.Empty(Ask(bike, "ID"));
			}
		}

		[Fact]
		public void SmartBike_AfterALostConnection_OnlyTheRiddenTimeCounts_AndAFailedReadIsTriedAgain()
		{
			Bike().Register();
			BLEPeripheral.Attribute model = bikeInfo[U(BLE_17.UUIDs.ModelNumberString)];
			model.Value = null;                                         // the first read of init answers nothing
			using (BTSmartDevice bike = new BTSmartDevice(BikeAddress))
			{
				Thread.Sleep(300);
				model.Value = T("0471");
				WaitUntil(() => bike.InitDone);
				Assert.Equal("0471\r\n", Ask(bike, "CA"));

				Ask(bike, "CM");
				bike.KJFactor = 1000.0;                                 // energy / 1000: 100 a second at 100 W
				bikeService[K.CurrentPowerUuid].Notify(S(100));
				bikeService[K.RPMUuid].Notify(S(600));
				Thread.Sleep(200);
				bikeService[K.PowerUuid].RefuseWrites = true;           // the bike drops out: power writes fail
				int before = int.Parse(Fields(bike, "PW150")[5]);
				WaitUntil(() => !bike.InitDone);
				bikeService[K.PowerUuid].RefuseWrites = false;          // back after about two seconds
				WaitUntil(() => bike.InitDone);
				Thread.Sleep(100);
				Assert.InRange(int.Parse(Fields(bike, "ST")[5]) - before, 0, 150);    // less than the two seconds away
			}
		}

		[Fact]
		public void HeartRateSensors_OpenFollowCloseShutdown()
		{
			BLEPeripheral belt = Play(0xE1D2C3B4A596, "HR Belt");
			AddInfo(belt, "B-2", "0042", "H1", "F2.0", "S3\0\0");
			belt.AddService(U(BLE_17.UUIDs.Battery)).Add(U(BLE_17.UUIDs.BatteryLevel), new byte[] { 87 });
			BLEPeripheral.Service hr = AddHeartRate(belt);
			belt.Register();
			BLEPeripheral module = Play(0x00A0B1C2D3E4, "Module");       // the maker's own module is never a sensor
			AddHeartRate(module);
			module.AddService(BLEDeviceInfo.ELNERIOServiceUuid);
			module.Register();

			HeartRateTracker tracker = HeartRateTracker.Instance;
			List<HeartRateInfo> sensors = tracker.GetHeartRateSensors();
			Assert.Single(sensors);
			Assert.Equal("e1d2c3b4a596", sensors[0].ID);
			Assert.Equal("HR Belt", sensors[0].Name);

			HeartRateDetail d = tracker.OpenDevice(sensors[0].ID);
			List<string> changed = new List<string>();
			d.PropertyChanged += (s, e) => { lock (changed) changed.Add(e.PropertyName); };
			Assert.Equal("HR Belt", d.Name);
			WaitUntil(() => d.Connected && d.BatteryLevel == 87);
			Assert.Equal(new[] { "Acme", "B-2", "0042", "H1", "F2.0", "S3" }, new[] { d.Manufacturer, d.ModelNumber, d.SerialNumber, d.HardwareRevision, d.FirmwareRevision, d.SoftwareRevision });
			Assert.Equal(1, d.SensorLocation);

			BLEPeripheral.Attribute pulse = hr[U(BLE_17.UUIDs.HearRateMeasurement)];
			pulse.Notify(new byte[] { 0, 72 });
			Assert.Equal(72, d.HeartRate);
			pulse.Notify(new byte[] { 1, 180, 0 });                      // 16 bit, little-endian
			Assert.Equal(180, d.HeartRate);
			lock (changed)
				Assert.Subset(new HashSet<string>(changed), new HashSet<string> { "Connected", "HeartRate", "BatteryLevel", "Manufacturer", "SoftwareRevision" });

			tracker.CloseDevice(d.ID);
			WaitUntil(() => !d.Connected);
			pulse.Notify(new byte[] { 0, 99 });
			Assert.Equal(180, d.HeartRate);

			HeartRateDetail d2 = tracker.OpenDevice(d.ID);
			WaitUntil(() => d2.Connected);
			tracker.CloseAllDevices();
			WaitUntil(() => !d2.Connected);

			HeartRateDetail d3 = tracker.OpenDevice(d.ID);
			WaitUntil(() => d3.Connected);
			HeartRateTracker.Shutdown();
			Assert.False(d3.Connected);
		}
	}
}
