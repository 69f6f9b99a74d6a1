// STAND-IN for the Bluetooth LE devices the maker's PELLERIX.BLE library reaches through Windows
// (not available here): this is the device side. A test or try registers a peripheral (address,
// name), adds its GATT services and characteristics with their values, sets values, raises
// notifications and sees what the host writes. The host side (BLEDevice …) lists and opens only
// what is registered here.
using System;
using System.Collections.Generic;

namespace PELLERIX.BLE
{
	public class BLEPeripheral
	{
		internal static readonly List<BLEPeripheral> registered = new List<BLEPeripheral>();

		internal readonly List<Service> services = new List<Service>();

		public long Address { get; private set; }
		public string Name { get; private set; }
		/// <summary>Windows names a Bluetooth LE device "BTHLE\Dev_&lt;address&gt;".</summary>
		public string HardwareId { get { return "BTHLE\\Dev_" + Address.ToString("x12"); } }
		public bool Present { get { lock (registered) return registered.Contains(this); } }

		public BLEPeripheral(long address, string name)
		{
			Address = address;
			Name = name;
		}

		public Service AddService(BLEUUID uuid)
		{
			Service service = new Service(this, uuid);
			services.Add(service);
			return service;
		}

		/// <summary>The device comes into range (is paired): the host lists it from now on.</summary>
		public BLEPeripheral Register()
		{
			lock (registered)
				if (!registered.Contains(this))
					registered.Add(this);
			return this;
		}

		/// <summary>The device goes away: it is no longer listed, and its connections drop.</summary>
		public void Unregister()
		{
			lock (registered)
				registered.Remove(this);
		}

		internal static List<BLEPeripheral> All()
		{
			lock (registered)
				return new List<BLEPeripheral>(registered);
		}

		public class Service
		{
			internal readonly List<Attribute> attributes = new List<Attribute>();

			public BLEPeripheral Peripheral { get; private set; }
			public BLEUUID Uuid { get; private set; }
			/// <summary>Each service is a device interface of its own, its path naming service and address.</summary>
			public string DevicePath { get { return "\\\\?\\BTHLEDevice#{" + Uuid + "}_Dev_VID&0000_PID&0000_REV&0000_" + Peripheral.Address.ToString("x12") + "#0000"; } }

			internal Service(BLEPeripheral peripheral, BLEUUID uuid)
			{
				Peripheral = peripheral;
				Uuid = uuid;
			}

			public Attribute Add(BLEUUID uuid, byte[] value)
			{
				Attribute attribute = new Attribute(this, uuid, value);
				attributes.Add(attribute);
				return attribute;
			}

			public Attribute this[BLEUUID uuid]
			{
				get { return attributes.Find(a => a.Uuid.Equals(uuid)); }
			}
		}

		/// <summary>A characteristic as the device holds it.</summary>
		public class Attribute
		{
			internal readonly List<BLEGattCharacteristic> subscribers = new List<BLEGattCharacteristic>();
			byte[] value;

			public Service Service { get; private set; }
			public BLEUUID Uuid { get; private set; }
			public ushort Handle { get; private set; }
			/// <summary>The device answers writes with an error.</summary>
			public bool RefuseWrites { get; set; }

			internal Attribute(Service service, BLEUUID uuid, byte[] value)
			{
				Service = service;
				Uuid = uuid;
				Handle = (ushort)(service.Peripheral.services.Count * 16 + service.attributes.Count + 1);
				this.value = value;
			}

			public byte[] Value
			{
				get { lock (this) return value == null ? null : (byte[])value.Clone(); }
				set { lock (this) this.value = value; }
			}

			/// <summary>Sets the value and sends it to every host that asked for notifications.</summary>
			public void Notify(byte[] newValue)
			{
				Value = newValue;
				List<BLEGattCharacteristic> list;
				lock (subscribers)
					list = new List<BLEGattCharacteristic>(subscribers);
				foreach (BLEGattCharacteristic c in list)
					c.raise(Value);
			}

			internal bool write(byte[] data)
			{
				if (RefuseWrites || !Service.Peripheral.Present)
					return false;
				Value = data;
				return true;
			}
		}
	}
}
