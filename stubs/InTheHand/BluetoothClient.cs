// STAND-IN for the classic-Bluetooth library (32feet InTheHand.Net.Sockets), which is not served
// here. Discovery lists the devices named by BT_DEVICES (see BluetoothAddress.cs); a connection to
// a device's serial-port service is a TCP connection to 127.0.0.1 on the device's port.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace InTheHand.Net.Sockets
{
	public class BluetoothDeviceInfo
	{
		private readonly BluetoothAddress address;

		public BluetoothDeviceInfo(BluetoothAddress address)
		{
			this.address = address;
		}

		public BluetoothAddress DeviceAddress
		{
			get { return address; }
		}

		/// <summary>The name from the device list; an unknown device is named by its address.</summary>
		public string DeviceName
		{
			get
			{
				KnownDevices.Entry e = KnownDevices.Find(address.ToInt64());
				return e != null ? e.Name : address.ToString();
			}
		}
	}

	public class BluetoothClient : IDisposable
	{
		private TcpClient tcp;

		/// <summary>
		/// All listed devices count as paired (authenticated and remembered); they are returned
		/// when any of the first three kinds is asked for, at most maxDevices of them.
		/// </summary>
		public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly)
		{
			List<BluetoothDeviceInfo> found = new List<BluetoothDeviceInfo>();
			if (authenticated || remembered || unknown)
			{
				foreach (KnownDevices.Entry e in KnownDevices.Read())
				{
					if (found.Count >= maxDevices)
						break;
					found.Add(new BluetoothDeviceInfo(new BluetoothAddress(e.Address)));
				}
			}
			return found.ToArray();
		}

		public IAsyncResult BeginDiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly, AsyncCallback callback, object state)
		{
			Task<BluetoothDeviceInfo[]> task = Task.Factory.StartNew(s => DiscoverDevices(maxDevices, authenticated, remembered, unknown, discoverableOnly), state);
			if (callback != null)
				task.ContinueWith(t => callback(t));
			return task;
		}

		public BluetoothDeviceInfo[] EndDiscoverDevices(IAsyncResult asyncResult)
		{
			return ((Task<BluetoothDeviceInfo[]>)asyncResult).GetAwaiter().GetResult();
		}

		/// <summary>An unlisted device cannot be reached; a listed one nobody plays refuses.</summary>
		public void Connect(BluetoothAddress address, Guid service)
		{
			KnownDevices.Entry e = KnownDevices.Find(address.ToInt64());
			if (e == null)
				throw new SocketException((int)SocketError.HostUnreachable);
			TcpClient c = new TcpClient();
			try
			{
				c.Connect(IPAddress.Loopback, e.Port);
			}
			catch
			{
				c.Dispose();
				throw;
			}
			c.NoDelay = true;
			tcp = c;
		}

		public IAsyncResult BeginConnect(BluetoothAddress address, Guid service, AsyncCallback callback, object state)
		{
			Task task = Task.Factory.StartNew(s => Connect(address, service), state);
			if (callback != null)
				task.ContinueWith(t => callback(t));
			return task;
		}

		public void EndConnect(IAsyncResult asyncResult)
		{
			((Task)asyncResult).GetAwaiter().GetResult();
		}

		public NetworkStream GetStream()
		{
			if (tcp == null)
				throw new InvalidOperationException("The client is not connected.");
			return tcp.GetStream();
		}

		public Socket Client
		{
			get { return tcp != null ? tcp.Client : null; }
		}

		public bool Connected
		{
			get { return tcp != null && tcp.Connected; }
		}

		public void Close()
		{
			if (tcp != null)
				tcp.Close();
		}

		public void Dispose()
		{
			Close();
		}
	}
}
