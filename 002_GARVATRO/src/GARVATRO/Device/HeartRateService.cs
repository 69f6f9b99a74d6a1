/*
 * Tracks one Bluetooth LE heart-rate sensor, picked out by an ID that must appear in the device
 * path, through a state machine that advances one step per DoWork call. HeartRateInfo only holds
 * display data; HeartRateDetail keeps the connection and raises OnPropertyChanged for every value
 * it sets. State 0 scans at once, state 1 rescans at most every 5 seconds, state 2 is connected
 * and watches for missing readings, and -1 requests teardown that ends in -2. Readings arrive
 * through the HRNotification callback, not through DoWork.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PELLERIX.Common;
using PELLERIX.BLE;

namespace GARVATRO.Device
{
	public class HeartRateInfo
	{
		string _id, _name, _hardwareID;
		public string ID { get { return _id; } internal set { _id = value; } }
		public string Name { get { return _name; } internal set { _name = value; } }
		public string HardwareID { get { return _hardwareID; } internal set { _hardwareID = value; } }
		public HeartRateInfo()
		{
			string empty = "";
			_id = empty;
			_name = "-";
			_hardwareID = empty;
		}
	}
	public class HeartRateDetail : PropertyNotifyBase
	{
		string _id, _name;
		int _sensorLocation, _heartRate;
		DateTime _lastHeartRate;
		string _manufacturer, _model, _serial, _hardwareRev, _firmwareRev, _softwareRev;
		int _batteryLevel;
		int state;
		BLEDevice hrDevice;

		public string ID { get { return _id; } internal set { _id = value; OnPropertyChanged("ID"); } }
		public string Name { get { return _name; } internal set { _name = value; OnPropertyChanged("Name"); } }
		public string Manufacturer { get { return _manufacturer; } internal set { _manufacturer = value; OnPropertyChanged("Manufacturer"); } }
		public string ModelNumber { get { return _model; } internal set { _model = value; OnPropertyChanged("ModelNumber"); } }
		public string SerialNumber { get { return _serial; } internal set { _serial = value; OnPropertyChanged("SerialNumber"); } }
		public string HardwareRevision { get { return _hardwareRev; } internal set { _hardwareRev = value; OnPropertyChanged("HardwareRevision"); } }
		public string FirmwareRevision { get { return _firmwareRev; } internal set { _firmwareRev = value; OnPropertyChanged("FirmwareRevision"); } }
		public string SoftwareRevision { get { return _softwareRev; } internal set { _softwareRev = value; OnPropertyChanged("SoftwareRevision"); } }
		public int SensorLocation { get { return _sensorLocation; } internal set { _sensorLocation = value; OnPropertyChanged("SensorLocation"); } }
		public int HeartRate
		{
			get { return _heartRate; }
			internal set
			{ 
				_heartRate = value;
				// Every value, including 0, refreshes the UTC stamp that state 2 uses to detect
				// silence.
				this.LastHeartRate = DateTime.UtcNow;
				OnPropertyChanged("HeartRate");
			}
		}
		public DateTime LastHeartRate { get { return _lastHeartRate; } internal set { _lastHeartRate = value; OnPropertyChanged("LastHeartRate"); } }
		public TimeSpan HeartRateTimeDiff
		{
			get
			{
				TimeSpan ts = DateTime.UtcNow - _lastHeartRate;
				return ts;
			}
		}
		public int BatteryLevel { get { return _batteryLevel; } internal set { _batteryLevel = value; OnPropertyChanged("BatteryLevel"); } }
		public Boolean Connected
		{
			get
			{
				bool yep = false;
				if ((hrDevice != null) && (hrDevice.Connected))
					yep = true;
				return yep;
			}
		}
		/// <summary>
		/// Starting in state 0 makes the first DoWork scan without waiting for the 5-second
		/// throttle.
		/// </summary>
		internal HeartRateDetail(string id)
		{
			_id = id;
			state = 0;
			hrDevice = null;
			lastCall = DateTime.UtcNow;
		}
		DateTime lastCall;
		internal void DoWork()
		{
			switch (state)
			{
				// State -2 has no case, so after teardown any further DoWork call does nothing.
				case -1:
					if (hrDevice != null)
						hrDevice.Dispose();
					hrDevice = null;
					state = -2;
					break;
				case 0:
				case 1:
					// Throttle for state 1: for example, a scan that failed at t=0 stamped
					// lastCall, so the next scan runs only once t is 5 s or more.
					if (state == 1)
					{
						TimeSpan ts = DateTime.UtcNow - lastCall;
						if (ts.TotalSeconds < 5.0)
							break;
					}
					lastCall = DateTime.UtcNow;
					List<BLEDeviceInfo> deviceInfos = new List<BLEDeviceInfo>(BLEDevice.GetBLEDevices());
					if (deviceInfos.Count > 0)
					{
						foreach (BLEDeviceInfo devInfo in deviceInfos)
						{
							// Matching ignores case and tests for a substring, so several entries
							// (one per service of the same sensor) can match in one pass.
							if (devInfo.DevicePath.ToLower().Contains(_id.ToLower()))
							{
								if (devInfo.IsHeartRateService)
								{
									bool error = false;
									BLEHeartRateDevice hrDev = new BLEHeartRateDevice(devInfo);
									// If hrDev never connects, error stays false, but the check
									// below still fails, so both kinds of failure dispose hrDev
									// and end in state 1.
									if (hrDev.Connected)
									{
										if (hrDev.PulseCharacteristic.addNotification())
										{
											hrDev.PulseCharacteristic.Notification += HRNotification;
											byte[] buf = hrDev.BodySensorLocationCharacteristic.GetValue(false);
											if (buf.Length > 0)
												this.SensorLocation = buf[0];
											// Sets the reading to zero on connect so LastHeartRate
											// starts counting from the connection time.
											this.HeartRate = 0;
										}
										else
											error = true;
									}
									if ((hrDev.Connected) && !error)
									{
										hrDevice = hrDev;
										this.state = 2;
										OnPropertyChanged("Connected");
									}
									else
									{
										this.state = 1;
										if (hrDev != null)
											hrDev.Dispose();
									}
								}
								else if (devInfo.IsDeviceInformationService)
								{
									BLEDevice dev = new BLEDevice(devInfo);
									if ((dev.Connected) && (dev.Services.Count > 0))
									{
										BLEGattService service = dev.Services[0];
										// Reads six text characteristics from the first service;
										// convertBytes removes trailing padding from each.
										BLEUUID uuid = BLEUUID.FromShort((ushort)BLE_17.UUIDs.ManufacturerNameString);
										byte[] buf = service.GetCharacteristic(uuid).GetValue(false);
										this.Manufacturer = convertBytes(buf);
										uuid = BLEUUID.FromShort((ushort)BLE_17.UUIDs.ModelNumberString);
										buf = service.GetCharacteristic(uuid).GetValue(false);
										this.ModelNumber = convertBytes(buf);
										uuid = BLEUUID.FromShort((ushort)BLE_17.UUIDs.SerialNumberString);
										buf = service.GetCharacteristic(uuid).GetValue(false);
										this.SerialNumber = convertBytes(buf);
										uuid = BLEUUID.FromShort((ushort)BLE_17.UUIDs.HardwareRevisionString);
										buf = service.GetCharacteristic(uuid).GetValue(false);
										this.HardwareRevision = convertBytes(buf);
										uuid = BLEUUID.FromShort((ushort)BLE_17.UUIDs.FirmwareRevisionString);
										buf = service.GetCharacteristic(uuid).GetValue(false);
										this.FirmwareRevision = convertBytes(buf);
										uuid = BLEUUID.FromShort((ushort)BLE_17.UUIDs.SoftwareRevisionString);
										buf = service.GetCharacteristic(uuid).GetValue(false);
										this.SoftwareRevision = convertBytes(buf);
									}
									if (dev != null)
										dev.Dispose();
								}
								else if (devInfo.IsBatteryService)
								{
									BLEDevice dev = new BLEDevice(devInfo);
									if ((dev.Connected) && (dev.Services.Count > 0))
									{
										BLEGattService service = dev.Services[0];
										BLEUUID uuid = BLEUUID.FromShort((ushort)BLE_17.UUIDs.BatteryLevel);
										byte[] buf = service.GetCharacteristic(uuid).GetValue(false);
										if (buf.Length > 0)
											this.BatteryLevel = buf[0];
									}
									if (dev != null)
										dev.Dispose();
								}
							}
						}
					}
					break;
				case 2:
					{
						// Example: the last value arrived at t=0; from t=5 to t=10 the heart rate
						// shows 0, and after t=10 the connection is dropped and the next scan
						// waits until t=15 or later.
						TimeSpan ts = this.HeartRateTimeDiff;
						if (ts.TotalSeconds > 10.0)
						{
							if (hrDevice != null)
								hrDevice.Dispose();
							hrDevice = null;
							state = 1;
							lastCall = DateTime.UtcNow;
						}
						else
						{
							ts = this.HeartRateTimeDiff;
							if (ts.TotalSeconds > 5.0)
							{
								// Writes the backing field directly so LastHeartRate is not
								// refreshed and the 10-second timeout still runs.
								this._heartRate = 0;
								OnPropertyChanged("HeartRate");
							}
						}
					}
					break;
			}
		}
		/// <summary>
		/// Close(true) disposes at once and leaves the state unchanged; Close(false) defers
		/// disposal to the next DoWork through state -1.
		/// </summary>
		internal void Close(bool direct)
		{
			if (direct)
			{
				if (hrDevice != null)
					hrDevice.Dispose();
				hrDevice = null;
			}
			else
				state = -1;
		}
		internal int State { get { return state; } }
		/// <summary>
		/// Trims only trailing 0 and 255 bytes: for example, 'A','B',0,255 gives end=2 and decodes
		/// "AB", while zero bytes inside the text are kept.
		/// </summary>
		private string convertBytes(byte[] buf)
		{
			int i, end;
			end = buf.Length;
			for (i = buf.Length - 1; i >= 0; i--)
				if ((buf[i] == 0) || (buf[i] == 255))
					end--;
				else
					break;
			return Encoding.UTF8.GetString(buf, 0, end);
		}
		private void HRNotification(BLEDevice device, BLEGattCharacteristic characteristic, ushort attributeHandle, byte[] value)
		{
			if (value.Length > 0)
			{
				// Only the heart-rate measurement characteristic is handled; other notifications
				// and empty payloads are ignored.
				if (characteristic.CharacteristicUuid.ShortUuid == (ushort)BLE_17.UUIDs.HearRateMeasurement)
				{
					int hrVal;
					// Bit 0 of the flags byte selects a 16-bit little-endian value in bytes 1 and
					// 2, otherwise a single byte. Example: flags 0x01, 0x2C, 0x01 gives 44 + 256 =
					// 300.
					bool hr16bit = (value[0] & 0x01) == 0x01;
					if (hr16bit)
						hrVal = value[1] + value[2] * 256;
					else
						hrVal = value[1];
					this.HeartRate = hrVal;
				}
			}
		}
	}
}
