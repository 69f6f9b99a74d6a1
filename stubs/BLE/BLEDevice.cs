// STAND-IN for the device classes of the maker's PELLERIX.BLE library (not available here), which
// lists and opens Bluetooth LE devices through Windows. Here it lists and opens the devices a test
// or try registered with BLEPeripheral; each GATT service is a device interface of its own, as on
// Windows.
using System;
using System.Collections.Generic;

namespace PELLERIX.BLE
{
	/// <summary>A Bluetooth device as Windows lists it (hardware id and friendly name).</summary>
	public class BTDeviceInfo
	{
		public string HardwareId { get; internal set; }
		public string Name { get; internal set; }
	}

	/// <summary>One GATT service interface of a Bluetooth LE device.</summary>
	public class BLEDeviceInfo
	{
		/// <summary>Stand-in number of the serial service of the maker's own Bluetooth module (its real number is not known here).</summary>
		public static readonly BLEUUID ELNERIOServiceUuid = new BLEUUID(new Guid("5a000001-0000-4000-8000-000000000000"));

		internal BLEPeripheral.Service service;

		public string DevicePath { get { return service.DevicePath; } }
		public BLEUUID ServiceUuid { get { return service.Uuid; } }
		public bool IsHeartRateService { get { return ServiceUuid.ShortUuid == (ushort)BLE_17.UUIDs.HeartRate; } }
		public bool IsDeviceInformationService { get { return ServiceUuid.ShortUuid == (ushort)BLE_17.UUIDs.DeviceInformation; } }
		public bool IsBatteryService { get { return ServiceUuid.ShortUuid == (ushort)BLE_17.UUIDs.Battery; } }
		public bool IsELNERIOService { get { return ServiceUuid.Equals(ELNERIOServiceUuid); } }
		public bool IsKETTLERService { get { return ServiceUuid.Equals(BLEKETTLERDevice.ServiceUuid); } }
	}

	/// <summary>An opened service interface of a device; connected while the device is there and this is not disposed.</summary>
	public class BLEDevice : IDisposable
	{
		readonly BLEDeviceInfo info;
		readonly List<BLEGattService> services = new List<BLEGattService>();
		bool disposed;

		/// <summary>Prepares the library. The registry here lives in memory, so there is nothing to set up.</summary>
		public static void Initialize()
		{
		}

		/// <summary>Every Bluetooth device known to the system.</summary>
		public static List<BTDeviceInfo> GetBTDevices()
		{
			return BLEPeripheral.All().ConvertAll(p => new BTDeviceInfo { HardwareId = p.HardwareId, Name = p.Name });
		}

		/// <summary>Every GATT service interface of the Bluetooth LE devices.</summary>
		public static List<BLEDeviceInfo> GetBLEDevices()
		{
			List<BLEDeviceInfo> list = new List<BLEDeviceInfo>();
			foreach (BLEPeripheral p in BLEPeripheral.All())
				foreach (BLEPeripheral.Service s in p.services)
					list.Add(new BLEDeviceInfo { service = s });
			return list;
		}

		/// <summary>A little-endian 16-bit value, as GATT sends numbers.</summary>
		public static short ShortFromBytes(byte[] value)
		{
			return (short)(value[0] | value[1] << 8);
		}

		/// <summary>A little-endian unsigned value of up to four bytes.</summary>
		public static uint IntFromBytes(byte[] value)
		{
			uint r = 0;
			for (int i = Math.Min(value.Length, 4) - 1; i >= 0; i--)
				r = r << 8 | value[i];
			return r;
		}

		public BLEDevice(BLEDeviceInfo info)
		{
			this.info = info;
			if (Connected)
				services.Add(new BLEGattService(this, info.service));
		}

		public bool Connected { get { return !disposed && info.service.Peripheral.Present; } }

		public List<BLEGattService> Services { get { return services; } }

		/// <summary>The characteristic of the (one) service of this interface, or null.</summary>
		protected BLEGattCharacteristic characteristic(BLEUUID uuid)
		{
			return services.Count > 0 ? services[0].GetCharacteristic(uuid) : null;
		}

		public void Dispose()
		{
			disposed = true;
			foreach (BLEGattService s in services)
				s.close();
		}
	}

	public class BLEHeartRateDevice : BLEDevice
	{
		public BLEHeartRateDevice(BLEDeviceInfo info) : base(info)
		{
		}

		public BLEGattCharacteristic PulseCharacteristic { get { return characteristic(BLEUUID.FromShort((ushort)BLE_17.UUIDs.HearRateMeasurement)); } }
		public BLEGattCharacteristic BodySensorLocationCharacteristic { get { return characteristic(BLEUUID.FromShort((ushort)BLE_17.UUIDs.BodySensorLocation)); } }
	}
}
