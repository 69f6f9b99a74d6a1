using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Security; 
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using PELLERIX.Common;

namespace GARVATRO.Device
{
	/// <summary>
	/// The property names of these classes are the JSON keys that JsonConvert binds in workerExec.
	/// </summary>
	public class FirmwareStatus
	{
		private string _error;
		private string _errorCode;

		public string error
		{
			get
			{
				return this._error;
			}
			set
			{
				this._error = value;
			}
		}

		public string error_code
		{
			get
			{
				return this._errorCode;
			}
			set
			{
				this._errorCode = value;
			}
		}
	}

	public class FirmwareData
	{
		private string _firmwarePath;
		private short _firmwareVersion;
		private short _firmwareRevision;
		private string _checksum;
		private string _info;

		public string firmware_path
		{
			get
			{
				return this._firmwarePath;
			}
			set
			{
				this._firmwarePath = value;
			}
		}

		public short firmware_version
		{
			get
			{
				return this._firmwareVersion;
			}
			set
			{
				this._firmwareVersion = value;
			}
		}

		public short firmware_revision
		{
			get
			{
				return this._firmwareRevision;
			}
			set
			{
				this._firmwareRevision = value;
			}
		}

		public string checksum
		{
			get
			{
				return this._checksum;
			}
			set
			{
				this._checksum = value;
			}
		}

		public string info
		{
			get
			{
				return this._info;
			}
			set
			{
				this._info = value;
			}
		}

	}

	public class FirmwareInfo
	{
		private FirmwareStatus _status;
		private FirmwareData _data;

		public FirmwareStatus status
		{
			get
			{
				return this._status;
			}
			set
			{
				this._status = value;
			}
		}

		public FirmwareData data
		{
			get
			{
				return this._data;
			}
			set
			{
				this._data = value;
			}
		}
	}

	public class FirmwareService
	{
		string _server;
		FirmwareInfo firmware;
		EventHandler firmwareReady;
		EventHandler firmwareBlobReady;
		byte[] firmwareBlob;
		Thread worker;
		string _devID;
		string _lang;
		string _sn;

		public FirmwareService(string server)
		{
			if (!Common.Initialized)
				throw new Exception("NOT INITIALIZED!");

			_server = server;
			worker = null;
			firmware = null;
			firmwareBlob = null;
			// This callback is process-wide and applies to every ServicePointManager connection,
			// not just this service. It accepts a certificate only when validation reported no
			// errors.
			ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallback;
		}

		/// <summary>
		/// Stellt eine Anfrage an den Firmware-Service. Nach Erhalt der Antwort wird das <see cref="FirmwareReady"/> Event aufgerufen.
		/// </summary>
		/// <param name="devID">Die Geräte ID</param>
		/// <param name="lang">Die gegenwärtig verwendete Sprache für die Kommunikation</param>
		/// <param name="serial">Die Seriennummer des Geräts</param>
		public void beginCheckFirmware(string devID, string lang, string serial)
		{
			_devID = devID;
			_lang = lang;
			_sn = serial;
			firmware = null;
			// Each call starts a new thread and overwrites worker.
			worker = new Thread(new ThreadStart(workerExec));
			worker.Start();
		}
		/// <summary>
		/// Lädt die vom Service gemeldete Firmware-Binärdatei vom Server nach.
		/// </summary>
		public void beginDownloadFirmware()
		{
			firmwareBlob = null;
			// The download starts only after a check whose status code was "200".
			if ((firmware != null) && (firmware.status.error_code == "200"))
			{
				worker = new Thread(new ThreadStart(blobWorkerExec));
				worker.Start();
			}
		}
		/// <summary>
		/// Die vom Service gelieferten Firmware-Informationen.
		/// </summary>
		public FirmwareInfo Firmware
		{
			get { return firmware; }
		}
		/// <summary>
		/// Der vom Service heruntergeladene Firmware-Binärinhalt.
		/// </summary>
		public byte[] FirmwareBlob
		{
			get { return firmwareBlob; }
		}
		/// <summary>
		/// Die gegenwärtig verwendete Geräte-ID. Dieser Destillat kommt von der Angabe, welche<see cref="beginCheckFirmware"/> gemacht wurde.
		/// </summary>
		public string DeviceID
		{
			get { return _devID; }
		}
		/// <summary>
		/// Die gegenwärtig verwendete Sprache. Dieser Destillat kommt von der Angabe, welche<see cref="beginCheckFirmware"/> gemacht wurde.
		/// </summary>
		public string Language
		{
			get { return _lang; }
		}
		/// <summary>
		/// Die Seriennummer des Geräts. Dieser Destillat kommt von der Angabe, welche<see cref="beginCheckFirmware"/> gemacht wurde.
		/// </summary>
		public string SerialNumber
		{
			get { return _sn; }
		}
		/// <summary>
		/// Das Event das aufgerufen wird, wenn eine Anfrage an den Firmware-Service beendet wird.
		/// </summary>
		public event EventHandler FirmwareReady
		{
			add { firmwareReady += value; }
			remove { firmwareReady -= value; }
		}
		/// <summary>
		/// Das Event das aufgerufen wird, wenn ein Download der Firmware-Datein vom Service beendet wird.
		/// </summary>
		public event EventHandler FirmwareBlobReady
		{
			add { firmwareBlobReady += value; }
			remove { firmwareBlobReady -= value; }
		}
		void workerExec()
		{
			try
			{
				// _server is concatenated directly, so it must end with a slash. The values are
				// inserted without escaping.
				string cmdURL = _server + "firmware/" + _devID + "/" + _lang + "/" + _sn;
				var httpReq = System.Net.WebRequest.Create(cmdURL) as HttpWebRequest;
				httpReq.Method = "GET";
				HttpWebResponse httpResponse = null;
				try
				{
					httpResponse = (HttpWebResponse)httpReq.GetResponse();
				}
				catch (WebException webEx)
				{
					// Non-success status codes arrive as WebException, and its response is read so
					// the server's JSON status is still parsed. Without a response httpResponse
					// stays null, the next call throws, and firmware stays null.
					httpResponse = (HttpWebResponse)webEx.Response;
				}
				using Stream stream = httpResponse.GetResponseStream();
				MemoryStream dataStream = new MemoryStream();
				int read = 0;
				byte[] buf = new byte[4096];
				while ((read = stream.Read(buf, 0, 4096)) > 0)
				{
					dataStream.Write(buf, 0, read);
				}
				stream.Close();
				httpResponse.Close();
				// GetBuffer can be longer than the written data, so only Length bytes are decoded.
				string jsonResponse = System.Text.Encoding.UTF8.GetString(dataStream.GetBuffer(), 0, (int)dataStream.Length);
				firmware = JsonConvert.DeserializeObject<FirmwareInfo>(jsonResponse);
				dataStream.Close();
			}
			catch (Exception)
			{
			}
			// Raised also when the server cannot be reached; Firmware is null then.
			if (firmwareReady != null)
			{
				// The arguments are sender = this and a null EventArgs.
				object[] _params = new object[2];
				_params[0] = this;
				_params[1] = null;
				Helper.callDelegate(firmwareReady, _params);
			}
		}
		void blobWorkerExec()
		{
			try
			{
				var httpReq = System.Net.WebRequest.Create(firmware.data.firmware_path) as HttpWebRequest;
				httpReq.Method = "GET";
				HttpWebResponse httpResponse = null;
				httpResponse = (HttpWebResponse)httpReq.GetResponse();
				using Stream stream = httpResponse.GetResponseStream();
				MemoryStream dataStream = new MemoryStream();
				int read = 0;
				byte[] buf = new byte[4096];
				while ((read = stream.Read(buf, 0, 4096)) > 0)
				{
					dataStream.Write(buf, 0, read);
				}
				stream.Close();
				httpResponse.Close();
				dataStream.Position = 0;
				byte[] blobData = new byte[(int)dataStream.Length];
				dataStream.Read(blobData, 0, (int)dataStream.Length);
				dataStream.Close();

				MD5 md5 = MD5.Create();
				byte[] hash = md5.ComputeHash(blobData, 0, blobData.Length);
				string hexHash = "";
				for (var i = 0; i < hash.Length; i++)
				{
					byte b = hash[i];
					hexHash += b.ToString("x2");
				}
				// The MD5 digest is compared as lowercase hex. On mismatch FirmwareBlob stays
				// null, but the event is still raised.
				if (hexHash == firmware.data.checksum)
				{
					firmwareBlob = blobData;
				}
			}
			catch (Exception)
			{
			}
			if (firmwareBlobReady != null)
			{
				object[] _params = new object[2];
				_params[0] = this;
				_params[1] = null;
				Helper.callDelegate(firmwareBlobReady, _params);
			}
		}

		bool RemoteCertificateValidationCallback(
		  object sender,
		  X509Certificate certificate,
		  X509Chain chain,
		  SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}
	}
}
