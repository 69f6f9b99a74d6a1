using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PELLERIX.BrilaNo;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The console's boot loader on the far end of a pseudo-terminal pair (socat): it takes a file
	/// by Kermit, acknowledging every packet, printing a '.' for each data packet, and can abort
	/// the transfer with an error packet instead of acknowledging data packet n. Wire holds every
	/// byte it read.
	/// </summary>
	internal sealed class BootLoader : IDisposable
	{
		private readonly Process socat;
		private readonly string dir = Directory.CreateTempSubdirectory("console-pty").FullName;
		public string ComPort => Path.Combine(dir, "com");
		public readonly MemoryStream Image = new MemoryStream();
		public string FileName;
		public int AbortAt = -1;
		// Send-Init answer: MAXL 94, TIME 2, no padding, EOL CR, QCTL '#'.
		public string InitAnswer = "~\" @-#";
		public readonly MemoryStream Wire = new MemoryStream();
		public Task Done;

		public BootLoader()
		{
			string loader = Path.Combine(dir, "loader");
			// socat joins two raw pseudo-terminals without echo; the device opens ComPort and this
			// class uses the other end.
			socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={ComPort} pty,raw,echo=0,link={loader}") { RedirectStandardError = true });
			Assert.True(SpinWait.SpinUntil(() => File.Exists(ComPort) && File.Exists(loader), 3000));
			// A buffer size of 1 disables FileStream buffering, so every acknowledgement reaches
			// the device at once.
			var port = new FileStream(loader, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
			Done = Task.Run(() => { using (port) Receive(port); });
		}

		private void Receive(FileStream port)
		{
			int ReadByte() { int b = port.ReadByte(); if (b >= 0) Wire.WriteByte((byte)b); return b; }
			for (int data = 0; ;)
			{
				int mark = ReadByte();
				if (mark < 0)
					return;
				if (mark != 1)
					continue;
				// Packet layout: LEN holds 32 plus the number of bytes after it (SEQ, TYPE, data,
				// check). The checksum runs from LEN through the last data byte.
				int len = ReadByte() - 32, sum = len + 32;
				byte[] f = Enumerable.Range(0, len).Select(i => (byte)ReadByte()).ToArray();
				for (int i = 0; i < len - 1; i++)
					sum += f[i];
				int seq = f[0] - 32;
				// Check: add bits 7–6 to the sum, keep 6 bits, add 32. For sum 200: 200 + 3 = 203,
				// 203 & 63 = 11, 11 + 32 = 43 ('+').
				if (f[len - 1] != ((sum + ((sum & 192) >> 6)) & 63) + 32)
				{
					// A bad packet is refused with a NAK carrying its own sequence number.
					Send(port, seq, 'N', "");
					continue;
				}
				var payload = new List<byte>();
				for (int i = 2; i < len - 1; i++)
					payload.Add(f[i] == '#' && (f[++i] & 0x7F) is >= 63 and <= 95 ? (byte)(f[i] ^ 64) : f[i]);
				// Data packets are counted from 0, so AbortAt 2 rejects the third one, and -1
				// never matches.
				if (f[1] == 'D' && data++ == AbortAt)
				{
					Send(port, seq, 'E', "image rejected");
					return;
				}
				if (f[1] == 'D')
				{
					Image.Write(payload.ToArray());
					port.WriteByte((byte)'.');
				}
				if (f[1] == 'F')
					FileName = Encoding.ASCII.GetString(payload.ToArray());
				// Only Send-Init gets parameters in its ACK; a Break packet ends the transfer.
				Send(port, seq, 'Y', f[1] == 'S' ? InitAnswer : "");
				if (f[1] == 'B')
					return;
			}
		}

		private static void Send(FileStream port, int seq, char type, string data)
		{
			// The LEN character is data.Length + 35, that is 32 plus data, SEQ, TYPE and check.
			// The sum leaves out the leading SOH, and CR follows as the EOL.
			byte[] p = Encoding.ASCII.GetBytes("\x01" + (char)(data.Length + 35) + (char)(seq + 32) + type + data);
			int sum = p.Skip(1).Sum(b => b);
			port.Write(p.Append((byte)(((sum + ((sum & 192) >> 6)) & 63) + 32)).Append((byte)13).ToArray(), 0, p.Length + 2);
		}

		public void Dispose()
		{
			// Killing socat closes the pseudo-terminal, so a blocked ReadByte returns -1 and
			// Receive ends.
			socat.Kill();
			socat.WaitForExit();
			Directory.Delete(dir, true);
		}
	}

	public class FirmwareUpdateTests
	{
		private static byte[] Firmware()
		{
			// every byte value, control characters and the prefix character included
			return Enumerable.Range(0, 3000).Select(i => (byte)(i * 7 % 256)).ToArray();
		}

		private static (BlockingCollection<int> done, List<int> progress, List<byte> printed) Watch(ZalvevexDevice2 dev)
		{
			var done = new BlockingCollection<int>();
			var progress = new List<int>();
			var printed = new List<byte>();
			dev.OnUpdateDone += r => done.Add(r);
			dev.ProgressEvent += p => progress.Add(p);
			dev.OnByteRead += b => printed.Add(b);
			return (done, progress, printed);
		}

		[Fact]
		public void UpdatesTheConsoleFromBytesOverItsComPort()
		{
			using var console = new TestConsole();
			using var loader = new BootLoader();
			using var dev = console.Connect(updateMode: true);
			var (done, progress, printed) = Watch(dev);
			byte[] image = Firmware();

			Assert.True(dev.updateFirmware(image, loader.ComPort));
			Assert.True(done.TryTake(out int result, 10000));
			Assert.Equal(1, result);
			Assert.True(SpinWait.SpinUntil(() => loader.Done.IsCompleted, 3000));
			Assert.Equal(image, loader.Image.ToArray());
			Assert.Equal("FIRMWARE.BIN", loader.FileName);
			Assert.Equal(100, progress.Last());
			Assert.Equal(progress.OrderBy(p => p), progress);
			// The loader's dots reach OnByteRead; the acknowledgement packets never do.
			Assert.True(printed.Count > 0 && printed.All(b => b == '.'));
		}

		[Fact]
		public void UpdatesAConsoleWithInconsistentFirmwareFromAFile()
		{
			using var console = new TestConsole { Ve = "ERROR" };
			using var loader = new BootLoader();
			using var dev = console.Connect(updateMode: true);
			Assert.True(dev.InconsistentFirmware);
			Assert.False(dev.Authenticated);
			var (done, _, _) = Watch(dev);
			string file = Path.Combine(Path.GetTempPath(), "console-fw-" + Guid.NewGuid().ToString("N") + ".bin");
			File.WriteAllBytes(file, Firmware());
			try
			{
				Assert.True(dev.updateFirmware(file, loader.ComPort));
				Assert.True(done.TryTake(out int result, 10000));
				Assert.Equal(1, result);
				Assert.Equal(Firmware(), loader.Image.ToArray());
				Assert.Equal(Path.GetFileName(file), loader.FileName);
				Assert.False(dev.InconsistentFirmware);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void RefusesWithoutImageOrAtAnOldVersion()
		{
			using var console = new TestConsole { Ve = "1623" };
			using (var old = console.Connect(updateMode: true))
			{
				// At this protocol version both overloads refuse before touching the port.
				Assert.Equal(0x1017, old.ProtocolVersion);
				Assert.False(old.updateFirmware(Firmware(), "/dev/null"));
				Assert.False(old.updateFirmware("firmware.bin", "/dev/null"));
			}
			console.Ve = "1724";
			using var dev = console.Connect(updateMode: true);
			// The cast selects the byte-array overload, which refuses a null image.
			Assert.False(dev.updateFirmware((byte[])null, "/dev/null"));
		}

		[Fact]
		public void AnAbortedTransferOrAMissingPortEndsWithAnError()
		{
			using var console = new TestConsole();
			using var loader = new BootLoader { AbortAt = 2 };
			using var dev = console.Connect(updateMode: true);
			var (done, progress, _) = Watch(dev);

			Assert.True(dev.updateFirmware(Firmware(), loader.ComPort));
			Assert.True(done.TryTake(out int result, 10000));
			Assert.NotEqual(1, result);
			Assert.True(progress.Last() < 100);

			// The worker connects to the console again; then a port that does not exist.
			Assert.True(TestConsole.WaitFor(() => dev.InitDone, 5000));
			Assert.True(dev.updateFirmware(Firmware(), loader.ComPort + "-missing"));
			Assert.True(done.TryTake(out result, 5000));
			Assert.NotEqual(1, result);
		}

		[Fact]
		public void SendInitGoesLiterallyBothWays()
		{
			using var console = new TestConsole();
			// MAXL 94, TIME 3 (the prefix character '#'), no padding, EOL CR, QCTL '#'
			using var loader = new BootLoader { InitAnswer = "~# @-#" };
			using var dev = console.Connect(updateMode: true);
			var (done, _, _) = Watch(dev);

			Assert.True(dev.updateFirmware(Firmware(), loader.ComPort));
			Assert.True(done.TryTake(out int result, 10000));
			Assert.Equal(1, result);
			Assert.True(SpinWait.SpinUntil(() => loader.Done.IsCompleted, 3000));
			// Send-Init: MAXL 94, TIME 5, NPAD 0, PADC NUL, EOL CR, QCTL '#', QBIN 'N', CHKT '1', REPT
			// ' '; then the file header as the receiver asked: no padding, ending in CR.
			Assert.Matches("^\u0001, S~% @-#N1 .\r\u0001.!F[^\r]*\r", Encoding.Latin1.GetString(loader.Wire.ToArray()));
		}

		/// <summary>The window's thread: what is posted to it runs when the test pumps it.</summary>
		private sealed class Pump : SynchronizationContext
		{
			public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
			public override void Post(SendOrPostCallback d, object state) => Queue.Add(() => d(state));
		}

		[Fact]
		public void AFailedUpdateArrivesOnTheCreatingThreadWhoseHandlerDisposesTheDevice()
		{
			using var console = new TestConsole();
			SynchronizationContext old = SynchronizationContext.Current;
			// The device is created under the Pump, so its events are posted to it and run only
			// when the loop below takes them.
			SynchronizationContext.SetSynchronizationContext(new Pump());
			try
			{
				var pump = (Pump)SynchronizationContext.Current;
				var dev = console.Connect(updateMode: true);
				int result = 0, thread = 0;
				bool disposed = false;
				dev.OnUpdateDone += r => { result = r; thread = Environment.CurrentManagedThreadId; dev.Dispose(); disposed = true; };

				Assert.True(dev.updateFirmware(Firmware(), "/nonexistent/console-port"));
				// Runs the posted work on this thread until the handler has disposed the device,
				// waiting at most 10 s for each item.
				while (!disposed && pump.Queue.TryTake(out Action work, 10000))
					work();
				Assert.True(disposed);
				Assert.Equal(ZalvevexDevice2.UpdateNoPort, result);
				Assert.Equal(Environment.CurrentManagedThreadId, thread);
			}
			finally
			{
				SynchronizationContext.SetSynchronizationContext(old);
			}
		}
	}
}
