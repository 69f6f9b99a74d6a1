// STAND-IN for the GATT types of the maker's PELLERIX.BLE library (not available here): a host's
// view of one service and its characteristics on a device registered with BLEPeripheral.
using System;
using System.Collections.Generic;

namespace PELLERIX.BLE
{
	public delegate void BLEGattValueChangedEventHandler(BLEDevice device, BLEGattCharacteristic characteristic, ushort attributeHandle, byte[] value);

	/// <summary>A Bluetooth UUID; 16-bit numbers sit in the Bluetooth base UUID.</summary>
	public class BLEUUID
	{
		static readonly Guid baseUuid = new Guid("00000000-0000-1000-8000-00805f9b34fb");

		public Guid Uuid { get; private set; }

		public BLEUUID(Guid uuid)
		{
			Uuid = uuid;
		}

		public static BLEUUID FromShort(ushort shortUuid)
		{
			byte[] b = baseUuid.ToByteArray();
			b[0] = (byte)shortUuid;
			b[1] = (byte)(shortUuid >> 8);
			return new BLEUUID(new Guid(b));
		}

		/// <summary>The 16-bit number of a UUID in the base range, else 0.</summary>
		public ushort ShortUuid
		{
			get
			{
				byte[] b = Uuid.ToByteArray();
				ushort s = (ushort)(b[0] | b[1] << 8);
				return FromShort(s).Equals(this) ? s : (ushort)0;
			}
		}

		public override bool Equals(object obj)
		{
			return obj is BLEUUID && ((BLEUUID)obj).Uuid == Uuid;
		}

		public override int GetHashCode()
		{
			return Uuid.GetHashCode();
		}

		public override string ToString()
		{
			return Uuid.ToString();
		}
	}

	/// <summary>Assigned numbers of the Bluetooth SIG the library names.</summary>
	public static class BLE_17
	{
		public enum UUIDs : ushort
		{
			DeviceInformation = 0x180A,
			HeartRate = 0x180D,
			Battery = 0x180F,
			BatteryLevel = 0x2A19,
			ModelNumberString = 0x2A24,
			SerialNumberString = 0x2A25,
			FirmwareRevisionString = 0x2A26,
			HardwareRevisionString = 0x2A27,
			SoftwareRevisionString = 0x2A28,
			ManufacturerNameString = 0x2A29,
			HearRateMeasurement = 0x2A37,
			BodySensorLocation = 0x2A38,
		}
	}

	public class BLEGattService
	{
		readonly Dictionary<BLEUUID, BLEGattCharacteristic> characteristics = new Dictionary<BLEUUID, BLEGattCharacteristic>();
		internal readonly BLEDevice device;
		internal readonly BLEPeripheral.Service service;

		internal BLEGattService(BLEDevice device, BLEPeripheral.Service service)
		{
			this.device = device;
			this.service = service;
		}

		/// <summary>The characteristic of this service, or null when the device has none of that UUID.</summary>
		public BLEGattCharacteristic GetCharacteristic(BLEUUID uuid)
		{
			lock (characteristics)
			{
				BLEGattCharacteristic c;
				if (!characteristics.TryGetValue(uuid, out c))
				{
					BLEPeripheral.Attribute attribute = service[uuid];
					if (attribute == null)
						return null;
					c = new BLEGattCharacteristic(device, attribute);
					characteristics[uuid] = c;
				}
				return c;
			}
		}

		internal void close()
		{
			lock (characteristics)
				foreach (BLEGattCharacteristic c in characteristics.Values)
					c.removeNotification();
		}
	}

	public class BLEGattCharacteristic
	{
		readonly BLEDevice device;
		readonly BLEPeripheral.Attribute attribute;

		public event BLEGattValueChangedEventHandler Notification;

		internal BLEGattCharacteristic(BLEDevice device, BLEPeripheral.Attribute attribute)
		{
			this.device = device;
			this.attribute = attribute;
		}

		public BLEUUID CharacteristicUuid { get { return attribute.Uuid; } }

		/// <summary>The value (read from the device, or the one last received when fromCache); null when the device is not connected.</summary>
		public byte[] GetValue(bool fromCache)
		{
			return device.Connected ? attribute.Value : null;
		}

		/// <summary>Writes the value to the device; false on a write error.</summary>
		public bool SetValue(byte[] value)
		{
			return device.Connected && attribute.write(value);
		}

		/// <summary>Asks the device to notify value changes; false when it cannot be reached.</summary>
		public bool addNotification()
		{
			if (!device.Connected)
				return false;
			lock (attribute.subscribers)
				if (!attribute.subscribers.Contains(this))
					attribute.subscribers.Add(this);
			return true;
		}

		internal void removeNotification()
		{
			lock (attribute.subscribers)
				attribute.subscribers.Remove(this);
		}

		internal void raise(byte[] value)
		{
			BLEGattValueChangedEventHandler handler = Notification;
			if (handler != null && device.Connected)
				handler(device, this, attribute.Handle, value);
		}
	}
}
