// STAND-IN for the classic-Bluetooth library (32feet InTheHand.Net), which is not served here.
// Addresses, the serial-port service id, and the list of known devices. The devices are read from
// the environment variable BT_DEVICES: "addrhex=name@port;addrhex=name@port;..." (for example
// "0012AB34CD56=Console@50123"); each stands for a paired device whose serial-port service is
// reached through TCP on 127.0.0.1:port, where a test or a try plays the device.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace InTheHand.Net
{
	public sealed class BluetoothAddress
	{
		private readonly long address;

		public BluetoothAddress(long address)
		{
			this.address = address & 0xFFFFFFFFFFFFL;
		}

		public long ToInt64()
		{
			return address;
		}

		public override string ToString()
		{
			return address.ToString("X12");
		}
	}

	/// <summary>The devices named by BT_DEVICES, read afresh on every call.</summary>
	internal static class KnownDevices
	{
		internal const string Setting = "BT_DEVICES";

		internal sealed class Entry
		{
			public long Address;
			public string Name;
			public int Port;
		}

		internal static List<Entry> Read()
		{
			List<Entry> list = new List<Entry>();
			string value = Environment.GetEnvironmentVariable(Setting) ?? "";
			foreach (string item in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				int eq = item.IndexOf('='), at = item.LastIndexOf('@');
				if (eq < 1 || at < eq)
					continue;
				if (!long.TryParse(item.Substring(0, eq), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long addr))
					continue;
				if (!int.TryParse(item.Substring(at + 1), out int port))
					continue;
				list.Add(new Entry { Address = addr, Name = item.Substring(eq + 1, at - eq - 1), Port = port });
			}
			return list;
		}

		internal static Entry Find(long address)
		{
			foreach (Entry e in Read())
				if (e.Address == (address & 0xFFFFFFFFFFFFL))
					return e;
			return null;
		}
	}
}

namespace InTheHand.Net.Bluetooth
{
	public static class BluetoothService
	{
		/// <summary>The Serial Port Profile service class id.</summary>
		public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
	}
}
