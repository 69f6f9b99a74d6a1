using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GARVATRO.Device;
using PELLERIX.BrilaNo;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The Bluetooth console, played on the other side of the classic-Bluetooth stand-in: a TCP
	/// listener on loopback named in BT_DEVICES. It answers one line per command line, as the
	/// console does, and records every command but its polls (ES1, TIKP).
	/// </summary>
	internal sealed class TestConsole : IDisposable
	{
		public const long Address = 0x0012AB34CD56;
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private TcpClient client;
		public string Id = "EE24A", Name = "Console 24", Ca = "07988-800-2001", Sn = "123456", Ve = "1724\t0203";
		public bool Genuine = true;
		public volatile int Polls;
		public volatile string Es1 = "0\t0\t0\t0\t0\t0\t0\t10\t025\t0\t00:00\t0", Touch = "000000";
		public Func<string, string> Other = cmd => "ERROR";
		public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
		public readonly ManualResetEventSlim Go = new ManualResetEventSlim(true), Closed = new ManualResetEventSlim();

		public TestConsole(bool listening = true)
		{
			listener.Start();
			// Port 0 lets the OS pick a free port, which is read back after Start. The address is
			// written as 12 hex digits, and the variable must be set before a device is
			// constructed.
			Environment.SetEnvironmentVariable("BT_DEVICES", $"{Address:X12}={Name}@{((IPEndPoint)listener.LocalEndpoint).Port}");
			// A stopped listener refuses connections, which is how the unreachable-console case is
			// played.
			if (!listening)
				listener.Stop();
			else
				new Thread(Serve) { IsBackground = true }.Start();
		}

		private void Serve()
		{
			try
			{
				while (true)
				{
					using TcpClient c = client = listener.AcceptTcpClient();
					// The connection is accepted, but no line is read until a test sets Go.
					Go.Wait();
					var reader = new StreamReader(c.GetStream(), Encoding.ASCII);
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						// Polls arrive on their own timing, so they are kept out of Received;
						// Expect and Drain then see only what a test caused.
						if (line != "ES1" && line != "TIKP")
							Received.Add(line);
						byte[] answer = Encoding.ASCII.GetBytes(Answer(line) + "\r\n");
						c.GetStream().Write(answer, 0, answer.Length);
					}
					// ReadLine returns null once the device closes its end, so Closed marks a link
					// closed from the device side.
					Closed.Set();
				}
			}
			catch (Exception) { Closed.Set(); }
		}

		private string Answer(string cmd)
		{
			if (cmd.StartsWith("AU"))
				return Genuine ? Convert.ToHexString(SHA256.HashData(Convert.FromHexString(cmd.Substring(2)).Concat(Encoding.ASCII.GetBytes(Id + Sn)).ToArray())) : "ERROR";
			switch (cmd)
			{
				case "ID": return Id;
				case "KI": return Id + "\t" + Name;
				case "CA": return Ca;
				case "SN": return Sn;
				case "VE": return Ve;
				// The volatile field is read once, because a test may replace Es1 from its own
				// thread while this answer is built.
				case "ES1": string es1 = Es1; Polls++; return es1;
				case "TIKP": return Touch;
			}
			// TIKP is answered by the switch above before this prefix check, so it never gets ACK.
			return cmd.StartsWith("TI") || cmd.StartsWith("PW") ? "ACK" : Other(cmd);
		}

		/// <summary>Waits for the command line, skipping others; false if it does not come.</summary>
		public bool Expect(string line)
		{
			// Every line taken before the match is discarded. The 3-second limit applies per take,
			// so a steady stream of other lines can stretch the wait.
			while (Received.TryTake(out string got, 3000))
				if (got == line)
					return true;
			return false;
		}

		/// <summary>
		/// Returns once no line has come for quietMs, and leaves Received empty.
		/// </summary>
		public List<string> Drain(int quietMs = 300)
		{
			var list = new List<string>();
			while (Received.TryTake(out string got, quietMs))
				list.Add(got);
			return list;
		}

		public void Dispose()
		{
			// Stopping the listener and closing the client makes Serve throw, which ends its
			// thread.
			listener.Stop();
			client?.Close();
		}

		public ZalvevexDevice2 Connect(bool updateMode = false)
		{
			var dev = new ZalvevexDevice2(Address, updateMode);
			Assert.True(WaitFor(() => dev.InitDone, 5000));
			// The worker hands the power on first; after that only what a test does is sent.
			if (Genuine && !updateMode)
				Assert.True(Expect("PW25"));
			return dev;
		}

		public static bool WaitFor(Func<bool> condition, int ms = 3000)
		{
			return SpinWait.SpinUntil(condition, ms);
		}
	}

	public class ConsoleTests
	{
		private static string Ask(ZalvevexDevice2 dev, string cmd)
		{
			// ReadFile returns "" while no reply is ready.
			dev.WriteFile(cmd + "\r\n");
			return dev.ReadFile();
		}

		[Fact]
		public void ConnectsReadsTheIdentityAndAuthenticates()
		{
			// Go is held back so both event handlers are attached before the console answers
			// anything; otherwise authentication could finish before anyone listens.
			using var console = new TestConsole();
			console.Go.Reset();
			using var dev = new ZalvevexDevice2(TestConsole.Address, false);
			var auth = new ManualResetEventSlim();
			var init = new ManualResetEventSlim();
			dev.AuthenticationEvent += (s, e) => auth.Set();
			dev.InitDoneEvent += (s, e) => init.Set();
			console.Go.Set();

			Assert.True(auth.Wait(5000) && init.Wait(5000));
			// The protocol version reads each two-digit pair of the first VE field as one byte: 17
			// and 24 give 0x1118, and 02 and 03 give 0x0203.
			Assert.Equal(new object[] { "EE24A", "Console 24", "07988-800-2001", 123456u, 0x1118, 0x0203, true, false },
				new object[] { dev.DeviceID, dev.ELNERIOID, dev.CA, dev.SN, dev.ProtocolVersion, dev.DeviceVersion, dev.Authenticated, dev.InGARVATROMode });
			Assert.Equal("Console 24", dev.BTDeviceName);
		}

		[Fact]
		public void AnswersTheErgometerProtocolFromTheConsolesLiveValues()
		{
			// pwm 7, pulse 95, rpm 80, 32.1 km/h, 1.0 km since the console started, current power 143 W
			using var console = new TestConsole { Es1 = "0\t0\t0\t7\t95\t80\t321\t10\t100\t0\t00:00\t143" };
			console.Go.Reset();
			using var dev = new ZalvevexDevice2(TestConsole.Address, false);
			int data = 0;
			dev.DataEvent += (s, e) => Interlocked.Increment(ref data);
			// Nothing is answered before authentication.
			Assert.Equal("", Ask(dev, "ST"));
			console.Go.Set();
			Assert.True(TestConsole.WaitFor(() => data == 1));
			// Distance counts from the connection: 1.2 km on the console is 0.2 km here.
			console.Es1 = console.Es1.Replace("\t10\t", "\t12\t");
			Assert.True(TestConsole.WaitFor(() => data == 2));

			// The device answers with its own fixed identity, not the console's, and SN gets
			// ERROR.
			Assert.Equal(new[] { "EA1S\r\n", "EA1S\tRACER S\r\n", "07988-700-1001\r\n", "1724\r\n", "ERROR\r\n", "ACK\r\n" },
				new[] { "ID", "KI", "CA", "VE", "SN", "CM" }.Select(c => Ask(dev, c)));
			// PW150 is passed on to the console and answered with pulse 95, rpm 80, speed 321,
			// distance 2 and power 150.
			Assert.StartsWith("95\t80\t321\t2\t150\t", Ask(dev, "PW150"));
			Assert.True(console.Expect("PW150"));
			string[] st = Ask(dev, "ST").TrimEnd().Split('\t');
			// The eighth field (index 7) carries the console's current power, 143.
			Assert.Equal(new[] { "95", "80", "321", "2", "150", "143" }, st.Take(5).Append(st[7]));
			Assert.StartsWith("0\t0\t0\t7\t95\t80\t321\t2\t150\t", Ask(dev, "ES1"));
			Assert.StartsWith("95\t0\t0\t2\t", Ask(dev, "ES3"));
			Assert.Equal(new[] { "ACK\r\n", "0000\r\n", "ACK\r\n" }, new[] { "BR3", "TIKP", "RS" }.Select(c => Ask(dev, c)));
			// After RS, speed and distance read 0, while pulse and rpm still come from the
			// console.
			Assert.StartsWith("95\t80\t0\t0\t025\t0\t00:00\t", Ask(dev, "ST"));
			// Bare two-letter commands and unknown ones are errors.
			Assert.Equal(new[] { "ERROR\r\n", "ERROR\r\n" }, new[] { "", "XY" }.Select(c => Ask(dev, c)));
		}

		[Fact]
		public void Ee20rAnswersWithItsOwnIdentityTurnsPowerIntoBrakeLevelAndTakesLightsByGroup()
		{
			using var console = new TestConsole { Id = "EE20R" };
			using var dev = console.Connect();
			Assert.Equal(new[] { "EE20R\r\n", "EE20R\tConsole 24\r\n", "07988-800-2001\r\n", "123456\r\n", "ACK\r\n" },
				new[] { "ID", "KI", "CA", "SN", "CM" }.Select(c => Ask(dev, c)));
			Ask(dev, "PW110");
			Assert.Contains("\t4\t", Ask(dev, "ES3"));

			// Drain clears PW110 so that only the light commands are compared.
			console.Drain();
			dev.HasLightShow = true;
			// Drain keeps arrival order, so this order is checked exactly.
			Assert.Equal(new[] { "TIB10", "TIB250", "TIB30", "TIB40", "TIB550", "TIB60", "TIB70", "TIB80", "TILK25", "TIDT25",
				"TILT255", "TILB255", "TILU255", "TILL255", "TICT0", "TICB0", "TICU0", "TICL0" }, console.Drain());
		}

		[Fact]
		public void AnUnauthenticatedErgometerGetsTheHostsCommandsPassedThrough()
		{
			using var console = new TestConsole { Genuine = false, Other = cmd => cmd == "ST" ? "1\t2\t3\t4\t100\t6\t00:07\t99" : "ERROR" };
			using var dev = console.Connect();
			// Failed authentication puts the device in GARVATRO mode, where host lines go through
			// to the console.
			Assert.True(dev.InGARVATROMode);
			Assert.False(dev.Authenticated);

			dev.WriteFile("ST\r\n");
			string reply = "";
			// The reply comes back from the console later, so ReadFile is polled until it is not
			// empty.
			Assert.True(TestConsole.WaitFor(() => (reply = dev.ReadFile()) != ""));
			Assert.Equal("1\t2\t3\t4\t100\t6\t00:07\t99\r\n", reply);
		}

		[Fact]
		public void ReportsKeysWheelAndPanelsAndLightsTheActiveKeys()
		{
			using var console = new TestConsole();
			using var dev = console.Connect();
			var pivot = new PivotObject { isConnected = true, keyController = dev };
			dev.HasLightShow = true;
			// TIB80 is the last command of the initial light set; waiting for it keeps those
			// commands out of the key checks below.
			Assert.True(console.Expect("TIB80"));
			pivot.AddActiveKey((int)KeyMasks.OK);
			Assert.True(pivot.IsKeyActive((int)KeyMasks.OK));
			Assert.True(console.Expect("TIB750"));

			var keys = new BlockingCollection<byte>();
			var wheel = new BlockingCollection<byte>();
			dev.OnKeys += k => keys.Add(k);
			dev.OnWheel += w => wheel.Add(w);
			// The six characters split into hex pairs: keys 0x40, wheel 5, panels 3.
			console.Touch = "400503";
			Assert.True(keys.TryTake(out byte k, 3000));
			Assert.True(wheel.TryTake(out byte w, 3000));
			Assert.Equal(new[] { 0x40, 5, 0x40, 5, 3 }, new int[] { k, w, dev.Keys, dev.Wheel, dev.Panels });
			// The pressed active key lights up, and goes back to low when let go.
			Assert.True(console.Expect("TIB7255"));
			console.Touch = "000503";
			Assert.True(console.Expect("TIB750"));

			pivot.RemoveActiveKey((int)KeyMasks.OK);
			Assert.False(pivot.IsKeyActive((int)KeyMasks.OK));
			Assert.True(console.Expect("TIB70"));
			// A pivot that is not connected reports no key as active.
			Assert.False(new PivotObject { isConnected = false, keyController = dev }.IsKeyActive((int)KeyMasks.RPM));
		}

		[Fact]
		public void SendsTheLightCommandsTheConsoleExpects()
		{
			using var console = new TestConsole();
			using var dev = console.Connect();
			// Without the light show nothing is sent.
			dev.setDisplayLevel(DisplayLevelElements.Button1, DisplayBrightness.High);
			dev.HasLightShow = true;
			Assert.Equal(new[] { "TIDT25", "TILK25", "TICT0", "TICB0", "TICL0", "TICU0", "TILL255", "TILU255", "TILB255", "TILT255",
				"TIB10", "TIB20", "TIB30", "TIB40", "TIB50", "TIB60", "TIB70", "TIB80" }, console.Drain());

			dev.setDisplayLevel(DisplayLevelElements.DisplayText, DisplayBrightness.High);
			// Setting the same level a second time sends nothing.
			dev.setDisplayLevel(DisplayLevelElements.DisplayText, DisplayBrightness.High);
			dev.setDisplayColor(DisplayColorElements.ColorKey1, true);
			Assert.Equal(new[] { "TIDT255", "TIC11" }, console.Drain());

			dev.setStandby(true);
			Assert.Equal(new[] { "TILK12", "TIDT12", "TILT0", "TILB0", "TILU0", "TILL0" }, console.Drain());
			dev.setStandby(false);
			Assert.Equal(new[] { "TIDT25", "TILK25", "TILL255", "TILU255", "TILB255", "TILT255" }, console.Drain());
		}

		[Fact]
		public void APortOpenedWithoutWaitingWrites()
		{
			using var console = new TestConsole();
			// BTPort, open and writeLine are looked up by name, so renaming any of them breaks
			// this test.
			Type type = typeof(ZalvevexDevice2).Assembly.GetType("PELLERIX.BrilaNo.BTPort");
			using var port = (IDisposable)Activator.CreateInstance(type, new InTheHand.Net.BluetoothAddress(TestConsole.Address));
			// writeLine is called straight after open and must still succeed.
			type.GetMethod("open").Invoke(port, null);
			Assert.True((bool)type.GetMethod("writeLine").Invoke(port, new object[] { "ID" }));
			Assert.True(console.Expect("ID"));
		}

		[Fact]
		public void DisposeClosesTheLinkAndAnUnreachableConsoleIsReported()
		{
			using (var console = new TestConsole())
			{
				var dev = console.Connect();
				dev.Dispose();
				Assert.True(console.Closed.Wait(3000));
			}

			using var nobody = new TestConsole(listening: false);
			var log = new BlockingCollection<string>();
			// The factory's log is shared, so only this address is collected.
			CommunicationLogEvent onLog = (port, addr, inOut, msg) => { if (addr == TestConsole.Address) log.Add(msg); };
			DeviceFactory.Instance.OnCommunicationLog += onLog;
			try
			{
				bool initDone = false;
				var dev = new ZalvevexDevice2(TestConsole.Address, true);
				dev.InitDoneEvent += (s, e) => initDone = true;
				Assert.True(TestConsole.WaitFor(() => dev.ErrorOnOpening));
				Assert.True(log.TryTake(out string msg, 1000) && msg.StartsWith("open failed: "));
				// Firmware cannot be updated over a port that never opened.
				Assert.False(dev.updateFirmware(new byte[] { 1 }, "/dev/null"));
				dev.Dispose();
				Assert.False(initDone || dev.InitDone);
			}
			finally
			{
				// Unsubscribing in finally keeps later tests from feeding this collection.
				DeviceFactory.Instance.OnCommunicationLog -= onLog;
			}
		}
	}
}
