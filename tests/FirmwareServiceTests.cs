using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GARVATRO.Device;
using Xunit;

namespace Tests
{
	/// <summary>
	/// FirmwareService against a firmware server played on 127.0.0.1 by an HttpListener.
	/// </summary>
	public class FirmwareServiceTests : IDisposable
	{
		/// <summary>
		/// The NUL and control bytes check that the image passes through unchanged. The checksum is
		/// the MD5 of exactly these bytes, in lowercase hex.
		/// </summary>
		static readonly byte[] image = Encoding.ASCII.GetBytes("FIRMWARE IMAGE 1.7\0\x01\x02\x03");

		readonly HttpListener listener = new HttpListener();
		readonly string server;
		string requested;
		/// <summary>
		/// xUnit creates a new instance for every test, so a test may change checksum or statusCode
		/// without affecting the others.
		/// </summary>
		string checksum = Convert.ToHexString(MD5.HashData(image)).ToLowerInvariant();
		int statusCode = 200;

		public FirmwareServiceTests()
		{
			server = "http://127.0.0.1:" + FreePort() + "/";
			listener.Prefixes.Add(server);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Close();
		}

		static int FreePort()
		{
			// Port 0 lets the system pick a free port; it is released at once so HttpListener can
			// take it. Used at 394 it leaves a port nobody listens on.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		void Serve()
		{
			try
			{
				while (true)
				{
					// Blocks until a request arrives; it throws once Dispose closes the listener,
					// which ends this thread.
					HttpListenerContext c = listener.GetContext();
					string path = c.Request.Url.AbsolutePath;
					byte[] body;
					if (path.StartsWith("/firmware/"))
					{
						requested = path;
						// The error body is sent with the matching HTTP status, so the service
						// must read the JSON of a failed response too.
						c.Response.StatusCode = statusCode;
						body = Encoding.UTF8.GetBytes("{\"status\":{\"error\":\"" + (statusCode == 200 ? "" : "unknown device") + "\",\"error_code\":\"" + statusCode +
							"\"},\"data\":{\"firmware_path\":\"" + server + "images/fw17.bin\",\"firmware_version\":1,\"firmware_revision\":7,\"checksum\":\"" + checksum + "\",\"info\":\"Fehlerbehebungen\"}}");
					}
					else
						body = image;
					c.Response.OutputStream.Write(body, 0, body.Length);
					c.Response.Close();
				}
			}
			catch (Exception) { } // listener closed
		}

		static void WaitFor(ManualResetEventSlim done)
		{
			Assert.True(done.Wait(5000), "event not raised");
		}

		[Fact]
		public void Check_ThenDownload_GivesServedInfoAndImage()
		{
			FirmwareService service = new FirmwareService(server);
			ManualResetEventSlim ready = new ManualResetEventSlim(), blobReady = new ManualResetEventSlim();
			service.FirmwareReady += (s, e) => ready.Set();
			service.FirmwareBlobReady += (s, e) => blobReady.Set();

			service.beginCheckFirmware("4711", "de", "SN0815");
			WaitFor(ready);
			Assert.Equal("/firmware/4711/de/SN0815", requested);
			Assert.Equal("200", service.Firmware.status.error_code);
			Assert.Equal(1, service.Firmware.data.firmware_version);
			Assert.Equal(7, service.Firmware.data.firmware_revision);
			Assert.Equal("Fehlerbehebungen", service.Firmware.data.info);

			service.beginDownloadFirmware();
			WaitFor(blobReady);
			Assert.Equal(image, service.FirmwareBlob);
		}

		[Fact]
		public void Download_WithWrongChecksum_ReportsNoImage()
		{
			checksum = new string('0', 32);
			FirmwareService service = new FirmwareService(server);
			ManualResetEventSlim ready = new ManualResetEventSlim(), blobReady = new ManualResetEventSlim();
			service.FirmwareReady += (s, e) => ready.Set();
			service.FirmwareBlobReady += (s, e) => blobReady.Set();

			service.beginCheckFirmware("4711", "de", "SN0815");
			WaitFor(ready);
			service.beginDownloadFirmware();
			WaitFor(blobReady);
			Assert.Null(service.FirmwareBlob);
		}

		[Fact]
		public void ServerError_IsReportedFromItsJson_AndNoDownloadStarts()
		{
			statusCode = 404;
			FirmwareService service = new FirmwareService(server);
			ManualResetEventSlim ready = new ManualResetEventSlim(), blobReady = new ManualResetEventSlim();
			service.FirmwareReady += (s, e) => ready.Set();
			service.FirmwareBlobReady += (s, e) => blobReady.Set();

			service.beginCheckFirmware("9999", "en", "X");
			WaitFor(ready);
			Assert.Equal("404", service.Firmware.status.error_code);
			Assert.Equal("unknown device", service.Firmware.status.error);

			service.beginDownloadFirmware();
			// 300 ms with no FirmwareBlobReady shows that no download was started after the error.
			Assert.False(blobReady.Wait(300));
			Assert.Null(service.FirmwareBlob);
		}

		[Fact]
		public void UnreachableServer_RaisesFirmwareReadyWithoutFirmware()
		{
			FirmwareService service = new FirmwareService("http://127.0.0.1:" + FreePort() + "/");
			ManualResetEventSlim ready = new ManualResetEventSlim();
			service.FirmwareReady += (s, e) => ready.Set();

			service.beginCheckFirmware("4711", "de", "SN0815");
			WaitFor(ready);
			Assert.Null(service.Firmware);
		}
	}
}
