using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using GARVATRO.Device;
using Xunit;

namespace Tests
{
	/// <summary>
	/// DeviceReader against a serial ergometer played by the test on the other end of a socat
	/// pseudo-terminal pair: it answers the ESA commands from a table the test fills.
	/// </summary>
	public class DeviceReaderTests : IDisposable
	{
		private const string Ini =
			"Version=1\r\n" +
			"Klasse=ER-Rad,2,ERs,3,25.5,0.95,25,400,5,0,2.5\r\n" +
			"Klasse=LB-Band,4,LBs,4,10,1,1,20,1,0,15\r\n" +
			"Geraet=101,ER-Rad,Rad 100,ER1,0,10,0,1,,1,9600,\r\n" +
			"Geraet=102,ER-Rad,Rad 200,ER1,11,20,3,1,E,1,9600,\r\n" +
			"Geraet=103,LB-Band,Band 1,LB1,0,9999,0,1,ES,1,9600,\r\n";

		private readonly Process socat;
		private readonly SerialPort device;
		private readonly string readerEnd;
		private readonly Thread deviceThread;
		private volatile bool stop;
		private readonly ConcurrentDictionary<string, string> replies = new ConcurrentDictionary<string, string>();
		private readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
		private DeviceReader reader;

		public DeviceReaderTests()
		{
			string b = Path.Combine(Path.GetTempPath(), "reader-" + Guid.NewGuid().ToString("N"));
			readerEnd = b + "b";
			// socat joins two pseudo-terminals: the "a" end plays the device and the "b" end goes
			// to the reader. raw,echo=0 keeps commands from being echoed back.
			socat = Process.Start(new ProcessStartInfo("socat", "-d -d pty,raw,echo=0,link=" + b + "a pty,raw,echo=0,link=" + readerEnd) { UseShellExecute = false, RedirectStandardError = true });
			// The -d -d diagnostics go to stderr, which is drained and discarded so the pipe
			// cannot fill up and stall socat.
			socat.ErrorDataReceived += (s, e) => { };
			socat.BeginErrorReadLine();
			Stopwatch sw = Stopwatch.StartNew();
			// socat creates the links asynchronously. The wait gives up after 5 s, and opening the
			// port then fails.
			while (!(File.Exists(b + "a") && File.Exists(readerEnd)) && sw.ElapsedMilliseconds < 5000)
				Thread.Sleep(10);
			// The short ReadTimeout lets the answer loop recheck stop; each timeout is caught and
			// the loop goes on.
			device = new SerialPort(b + "a", 9600) { NewLine = "\r\n", ReadTimeout = 50 };
			device.Open();
			deviceThread = new Thread(Answer) { IsBackground = true };
			deviceThread.Start();
			UseCatalogue();
		}

		/// <summary>The ergometer: one reply line per command line, "ERROR" for unknown commands, none for missing ones ("-").</summary>
		private void Answer()
		{
			while (!stop)
			{
				try
				{
					string cmd = device.ReadLine().Trim();
					received.Enqueue(cmd);
					// "-" means no reply at all, which imitates a command the device leaves
					// unanswered.
					string a = replies.TryGetValue(cmd, out a) ? a : "ERROR";
					if (a != "-")
						device.Write(a + "\r\n");
				}
				catch (TimeoutException) { }
				catch (Exception) { return; }
			}
		}

		/// <summary>The host's start: the factory loads the catalogue DeviceList.ZIP beside the program.</summary>
		private static void UseCatalogue()
		{
			string path = Path.Combine(AppContext.BaseDirectory, "DeviceList.ZIP");
			try
			{
				TestCatalogue.Make(path, Ini);
				// Forget makes the next Instance a new factory that reads this catalogue.
				HostFactory.Forget();
				Assert.True(DeviceFactory.Instance.getDeviceList().ListLoaded);
			}
			finally { File.Delete(path); }
		}

		public void Dispose()
		{
			// The reader is disposed first so it stops using its end of the port before the device
			// side closes.
			if (reader != null)
				reader.Dispose();
			// stop is set before Join, or the thread would keep reading until the port closed
			// under it.
			stop = true;
			deviceThread.Join(1000);
			device.Close();
			if (!socat.HasExited)
				socat.Kill();
			socat.WaitForExit(2000);
			// The factory is killed and then forgotten, so the next test builds its own from its
			// own catalogue.
			DeviceFactory.killInstance();
			HostFactory.Forget();
		}

		private static void Wait(Func<bool> done)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!done() && sw.ElapsedMilliseconds < 5000)
				Thread.Sleep(10);
			// The wait ends quietly on timeout, so this final check is what fails the test.
			Assert.True(done());
		}

		/// <summary>Detects the device the replies describe and returns the result the DeviceDetection event gave.</summary>
		private bool Detect(string id, string ki, string ca, string ve)
		{
			replies["ID"] = id; replies["KI"] = ki; replies["CA"] = ca; replies["VE"] = ve; replies["SN"] = "4711";
			if (reader == null)
				reader = new DeviceReader(readerEnd);
			bool? success = null;
			reader.DeviceDetection = (r, ok) => success = ok;
			reader.detectDevice();
			Wait(() => success.HasValue);
			// By the time the event fires, detection mode is already over.
			Assert.False(reader.DetectionMode);
			return success.Value;
		}

		private void DetectAndSelect(string id, string ki, string ve)
		{
			Assert.True(Detect(id, ki, "ERROR", ve));
			reader.selectDevice(reader.PossibleDevices[0]);
		}

		[Fact]
		public void Detection_V2Device_FoundByKiNameAndVe_SelectSetsDeviceAndClass()
		{
			Assert.True(Detect("ER1", "ER1\tRad 200", "ERROR", "0015"));

			Assert.Equal(new[] { 102 }, reader.PossibleDevices.ConvertAll(d => d.DeviceID));
			// The commands are asked one per line, in this order.
			Assert.Equal(new[] { "ID", "KI", "CA", "VE", "SN" }, received.ToArray());
			Assert.Equal("ER1\tRad 200", reader.KIValue);
			Assert.Equal("4711", reader.SNValue);
			// Valid only turns true after selectDevice.
			Assert.False(reader.Valid);

			reader.selectDevice(reader.PossibleDevices[0]);
			Assert.True(reader.Valid);
			Assert.Equal("Rad 200", reader.DeviceInfo.DeviceName);
			Assert.Equal("ER-Rad", reader.DeviceClassInfo.Name);
		}

		[Fact]
		public void Detection_WithoutKi_SearchesByCaAndVe_UnknownIdFindsNothing()
		{
			// no KI (V1 device): the numeric part of CA and VE pick the device
			Assert.True(Detect("ER1", "ERROR", "00003-700-1001", "5"));
			Assert.Equal(new[] { 101 }, reader.PossibleDevices.ConvertAll(d => d.DeviceID));

			// ID unanswered: no device, the rest is not asked
			while (received.TryDequeue(out _)) { }
			Assert.False(Detect("-", "ER1\tRad 200", "0", "5"));
			Assert.Empty(reader.PossibleDevices);
			Assert.Equal(new[] { "ID" }, received.ToArray());
		}

		[Fact]
		public void LiveData_StatusArrivesInStAndEs1Es2Es4_StopResets()
		{
			DetectAndSelect("LB1", "LB1\tBand 1", "1");
			replies["CM"] = "ACK"; replies["RS"] = "ACK";
			// The fields are tab-separated. "105" becomes speed 10.5, "12" becomes distance 1.2,
			// and "02:05" becomes 125 s.
			replies["ST"] = "72\t60\t105\t12\t100\t35\t02:05\t98";
			replies["ES1"] = "0\t1\t0\t111\t72\t60\t105\t12\t100\t35\t02:05\t98";
			replies["ES2"] = "1\t00:30\t120\t140\t110\t2.5";
			replies["ES4"] = "10\t20\t300\t310\t25\t30\t1\t0";
			int events = 0;
			reader.DeviceNewData = r => events++;

			reader.startTraining();
			Wait(() => events > 0);

			// Reading NewData resets it, so the second read gives false.
			Assert.True(reader.NewData);
			Assert.False(reader.NewData);
			StatusST st = reader.ST;
			Assert.Equal((72, 60, 10.5, 1.2, 100, 35, 125, 98), (st.Pulse, st.RPM, st.CurrentSpeed, st.Distance, st.Power, st.Energy, st.Time, st.CurrentPower));
			Assert.True(reader.Running);
			Assert.True(reader.ES1.Recovery && reader.ES1.ExtendedData);
			Assert.Equal((111, 10.5, 125), (reader.ES1.PWM, reader.ES1.Speed, reader.ES1.Time));
			Assert.Equal((true, 30, 140, 2.5), (reader.ES2.RecoveryActive, reader.ES2.Time, reader.ES2.StartPulse, reader.ES2.FitnessNote));
			Assert.Equal((300, 25, true), (reader.ES4.CurrentADC, reader.ES4.CurrentInclination, reader.ES4.InclinationActive));
			Assert.Contains("CM", received);

			reader.stopTraining();
			Wait(() => { string[] a = received.ToArray(); return a[a.Length - 1] == "RS"; });   // the device needs a reset after training
		}

		[Fact]
		public void LiveData_NewDataOnlyOnChange_EsOnlyWhereSupported_UnusableReplyIsAnError()
		{
			DetectAndSelect("ER1", "ER1\tRad 100", "5");          // class without ES1/ES2
			replies["CM"] = "ACK";
			replies["ST"] = "72\t60\t105\t12\t100\t35\t02:05\t98";
			int events = 0;
			bool? lost = null;
			reader.DeviceNewData = r => events++;
			reader.DeviceError = (r, connectionLost) => lost = connectionLost;

			reader.startTraining();
			Wait(() => events == 1);
			int polls = received.Count;
			// Three more polls with unchanged values must raise no event.
			Wait(() => received.Count >= polls + 3);
			Assert.Equal(1, events);                          // same values: no new data
			Assert.DoesNotContain("ES1", received);

			replies["ST"] = "72\t61\t105\t12\t100\t35\t02:06\t98";
			Wait(() => events == 2);
			Assert.Equal(61, reader.ST.RPM);

			// An unusable reply counts as an error but not as a lost connection. Training
			// continues and the last ST is kept.
			replies["ST"] = "ERROR";
			Wait(() => lost.HasValue);
			Assert.False(lost.Value);
			Assert.True(reader.Error && reader.TrainingMode);
			Assert.Equal(61, reader.ST.RPM);
			reader.stopTraining();
		}

		[Fact]
		public void Reset_ReturnsTheDevicesAnswer()
		{
			DetectAndSelect("ER1", "ER1\tRad 200", "15");

			replies["RS"] = "ACK";
			Assert.True(reader.reset());
			replies["RS"] = "ERROR";
			Assert.False(reader.reset());
			Assert.Equal(2, Array.FindAll(received.ToArray(), c => c == "RS").Length);
		}

		[Fact]
		public void LostConnection_RaisesDeviceErrorWithConnectionLost()
		{
			DetectAndSelect("ER1", "ER1\tRad 100", "5");
			replies["CM"] = "ACK";
			replies["ST"] = "72\t60\t105\t12\t100\t35\t02:05\t98";
			bool newData = false;
			bool? lost = null;
			reader.DeviceNewData = r => newData = true;
			reader.DeviceError = (r, connectionLost) => lost = connectionLost;
			reader.startTraining();
			Wait(() => newData);

			// Killing socat closes the reader's pseudo-terminal. Dispose sees HasExited and skips
			// the kill.
			socat.Kill();

			Wait(() => lost.HasValue);
			Assert.True(lost.Value);
			Assert.True(reader.Error);
			Assert.False(reader.TrainingMode);
		}
	}
}
