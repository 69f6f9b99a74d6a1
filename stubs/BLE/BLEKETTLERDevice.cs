// STAND-IN for the smart-bike device class of the maker's PELLERIX.BLE library (not available
// here): the bike's own GATT service. The vendor's UUIDs and value formats are not known here; the
// stand-in numbers its characteristics itself and sends numbers little-endian as GATT does (power,
// cadence in tenths of rpm, speed in tenths of km/h, brake level: 16 bit; status flags: 32 bit;
// buttons: 6 bytes; name and type: UTF-8 text).
using System;
using System.Text;

namespace PELLERIX.BLE
{
	public enum KETTLERSecuredCommands : byte
	{
		SecuredReadAccess = 1,
	}

	public class BLEKETTLERDevice : BLEDevice
	{
		static BLEUUID standIn(int n) { return new BLEUUID(new Guid("5b000000-0000-4000-8000-0000000000" + n.ToString("x2"))); }

		public static readonly BLEUUID ServiceUuid = standIn(0);
		public static readonly BLEUUID DeviceNameUuid = standIn(1);
		public static readonly BLEUUID DeviceTypeUuid = standIn(2);
		public static readonly BLEUUID SecuredCommandUuid = standIn(3);
		public static readonly BLEUUID RPMUuid = standIn(4);
		public static readonly BLEUUID PowerUuid = standIn(5);
		public static readonly BLEUUID CurrentPowerUuid = standIn(6);
		public static readonly BLEUUID StatusFlagsUuid = standIn(7);
		public static readonly BLEUUID ButtonsUuid = standIn(8);
		public static readonly BLEUUID BrakeLevelUuid = standIn(9);
		public static readonly BLEUUID CurrentSpeedUuid = standIn(10);

		bool hasWriteError;

		public BLEKETTLERDevice(BLEDeviceInfo info) : base(info)
		{
		}

		public string DeviceName { get { return text(DeviceNameUuid); } }
		public string DeviceType { get { return text(DeviceTypeUuid); } }

		/// <summary>True when the last write (command, power, brake level, speed) failed.</summary>
		public bool HasWriteError { get { return hasWriteError; } }

		public bool SecuredCommand(KETTLERSecuredCommands command)
		{
			return write(SecuredCommandUuid, new byte[] { (byte)command });
		}

		/// <summary>Target power in watts.</summary>
		public int Power { set { write(PowerUuid, BitConverter.GetBytes((short)value)); } }
		public int BrakeLevel { set { write(BrakeLevelUuid, BitConverter.GetBytes((short)value)); } }
		/// <summary>Speed shown by the bike, in km/h.</summary>
		public double CurrentSpeed { set { write(CurrentSpeedUuid, BitConverter.GetBytes((ushort)Math.Round(value * 10.0))); } }

		public BLEGattCharacteristic RPMCharacteristic { get { return characteristic(RPMUuid); } }
		public BLEGattCharacteristic PowerCharacteristic { get { return characteristic(PowerUuid); } }
		public BLEGattCharacteristic CurrentPowerCharacteristic { get { return characteristic(CurrentPowerUuid); } }
		public BLEGattCharacteristic StatusFlagsCharacteristic { get { return characteristic(StatusFlagsUuid); } }
		public BLEGattCharacteristic ButtonsCharacteristic { get { return characteristic(ButtonsUuid); } }

		string text(BLEUUID uuid)
		{
			BLEGattCharacteristic c = characteristic(uuid);
			byte[] value = c == null ? null : c.GetValue(false);
			return value == null ? "" : Encoding.UTF8.GetString(value);
		}

		bool write(BLEUUID uuid, byte[] value)
		{
			BLEGattCharacteristic c = characteristic(uuid);
			hasWriteError = c == null || !c.SetValue(value);
			return !hasWriteError;
		}
	}
}
