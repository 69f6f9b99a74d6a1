using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;
using GARVATRO.DeviceList;

namespace GARVATRO.Device
{
	/// <summary>
	/// Der Struct StatusES1 enthält die vom Gerät übertragenen Informationen der integrierten Ergometersteuerung.
	/// </summary>
	public struct StatusES1
	{
		/// <summary>
		/// Der Trainingsmodus in dem das Gerät arbeitet.
		/// </summary>
		public int TrainingMode;

		/// <summary>
		/// Der Wert zeigt an ob gerade eine Nachbelastung aktiv ist.
		/// </summary>
		public bool Recovery;

		/// <summary>
		/// Der Wert ist anwesend wenn das Trainingsprogramm ein Warumup oder ein Cooldown vorsieht.
		/// </summary>
		public int WarmUpCoolDown;

		/// <summary>
		/// Der Wert der aktuellen Pulsbreiten Modulation.
		/// </summary>
		public int PWM;

		/// <summary>
		/// Der Flag ist anwesend, wenn das Ergometer im akltuellen Trainingsmodus die mächtigere Protokolierung der Daten unterstützt.
		/// </summary>
		public bool ExtendedData;

		/// <summary>
		/// Der aktuelle Herzfrequenzwert.
		/// </summary>
		public int Pulse;

		/// <summary>
		/// Der aktuelle Wert der RPM (Revolutions per Minute).
		/// </summary>
		public int RPM;

		/// <summary>
		/// Die aktuelle Bewegungsgeschwindigkeit in km/h.
		/// </summary>
		public double Speed;

		/// <summary>
		/// Die aktuell zurückgelegte Strecke in km.
		/// </summary>
		public double Distance;

		/// <summary>
		/// Der Soll-Leistungswert in Watt.
		/// </summary>
		public int TargetPower;

		/// <summary>
		/// Die aktuell verbrauchte Energie in kJouls.
		/// </summary>
		public int Energy;

		/// <summary>
		/// Das aktuell konfigurierte Zeitfenster des ablaufenden Trainingsprogramms in Sekunden.
		/// </summary>
		public int Time;

		/// <summary>
		/// Der aktuell gemessene Leistungswert in Watt.
		/// </summary>
		public int CurrentPower;

		/// <summary>
		/// Liefert den Hash des Objekts.
		/// </summary>
		public override int GetHashCode()
		{
			// Only fields that == always compares go into the hash, so equal values get equal
			// hashes.
			int hash = WarmUpCoolDown ^ TrainingMode; 
			return hash;
		}

		/// <summary>
		///  Überprüft ob eine Objekt einem zweiten gleich ist.
		///  Ist das außenstehende Argument NULL muss der Rückgabewert auf FALSE gesetzt werden.
		/// </summary>
		public override bool Equals(Object o)
		{
			if (o != null && o.GetType() == typeof(StatusES1))
			{
				return this == ((StatusES1)o);
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Vergleicht Objekte auf Gleichheit.
		/// </summary>
		public static bool operator ==(StatusES1 st1, StatusES1 st2)
		{
			// ExtendedData itself and PWM are never compared. The measurement fields count only
			// when both sides carry extended data, so a change in them alone is no change when one
			// side lacks it.
			bool ok = true;
			if (st1.TrainingMode != st2.TrainingMode)
			{
				ok = false;
			}
			if (st1.Recovery != st2.Recovery)
			{
				ok = false;
			}
			if (st1.WarmUpCoolDown != st2.WarmUpCoolDown)
			{
				ok = false;
			}
			if (st1.ExtendedData && st2.ExtendedData)
			{
				if (st1.Pulse != st2.Pulse)
				{
					ok = false;
				}
				if (st1.RPM != st2.RPM)
				{
					ok = false;
				}
				if (st1.Speed != st2.Speed)
				{
					ok = false;
				}
				if (st1.Distance != st2.Distance)
				{
					ok = false;
				}
				if (st1.TargetPower != st2.TargetPower)
				{
					ok = false;
				}
				if (st1.Energy != st2.Energy)
				{
					ok = false;
				}
				if (st1.Time != st2.Time)
				{
					ok = false;
				}
				if (st1.CurrentPower != st2.CurrentPower)
				{
					ok = false;
				}
			}
			return ok;
		}

		/// <summary>
		/// Vergleicht Objekte auf Ungleichheit.
		/// </summary>
		public static bool operator !=(StatusES1 st1, StatusES1 st2)
		{
			return !(st1 == st2);
		}
	};

	/// <summary>
	/// Der Struct StatusES2 enthält die vom Gerät übertragenen Informationen der integrierten Ergometersteuerung, soweit sie den Nachbelastungsmodus betreffen.
	/// </summary>
	public struct StatusES2
	{
		/// <summary>
		/// Der Flag zeigt an ob Nachbelastung durchgeführt wird.
		/// </summary>
		public bool RecoveryActive;

		/// <summary>
		/// Die aktuell vergangene Zeitspanne in Sekunden.
		/// </summary>
		public int Time;

		/// <summary>
		/// Der aktuelle Wert des Pulses.
		/// </summary>
		public int Pulse;

		/// <summary>
		/// Der Wert des Pulses am Beginn der Nachbelastung.
		/// </summary>
		public int StartPulse;

		/// <summary>
		/// Der Wert des Pulses am Ende der Nachbelastung.
		/// </summary>
		public int EndPulse;

		/// <summary>
		/// Die aus dem Kurvenverlauf berechnete Fitnessnote in Prozent.
		/// </summary>
		public double FitnessNote;

		/// <summary>
		/// Liefert den Hash des Objekts.
		/// </summary>
		public override int GetHashCode()
		{
			int ret = this.StartPulse ^ this.Pulse ^ this.Time;
			return ret;
		}

		/// <summary>
		///  Überprüft ob eine Objekt einem zweiten gleich ist.
		///  Ist das außenstehende Argument NULL muss der Rückgabewert auf FALSE gesetzt werden.
		/// </summary>
		public override bool Equals(Object o)
		{
			if (o != null && o.GetType() == typeof(StatusES2))
			{
				return this == ((StatusES2)o);
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Vergleicht Objekte auf Gleichheit.
		/// </summary>
		public static bool operator ==(StatusES2 st1, StatusES2 st2)
		{
			bool ok = true;
			if (st1.RecoveryActive != st2.RecoveryActive)
			{
				ok = false;
			}
			if (st1.Time != st2.Time)
			{
				ok = false;
			}
			if (st1.Pulse != st2.Pulse)
			{
				ok = false;
			}
			if (st1.StartPulse != st2.StartPulse)
			{
				ok = false;
			}
			if (st1.EndPulse != st2.EndPulse)
			{
				ok = false;
			}
			if (st1.FitnessNote != st2.FitnessNote)
			{
				ok = false;
			}
			return ok;
		}

		/// <summary>
		/// Vergleicht Objekte auf Ungleichheit.
		/// </summary>
		public static bool operator !=(StatusES2 st1, StatusES2 st2)
		{
			return !(st1 == st2);
		}
	};

	/// <summary>
	/// Der Struct StatusES4 enthält die vom Gerät übertragenen Informationen der integrierten Ergometersteuerung, soweit sie einen anderen Kontext als die Trainingssteuerung betreffen.
	/// </summary>
	public struct StatusES4
	{
		/// <summary>
		/// Der Ausgabewert des ersten Sensors in A/D Schritten.
		/// </summary>
		public int ADC1;

		/// <summary>
		/// Der Ausgabewert des zweiten Sensors in A/D Schritten.
		/// </summary>
		public int ADC2;

		/// <summary>
		/// Der Analogwert in A/D Schritten den der Hauptsensor aktuell erreicht hat.
		/// </summary>
		public int CurrentADC;

		/// <summary>
		/// Der Analogwert in A/D Schritten den der Hauptsensor erreichen soll um die neigung des Geräts auf den eingestellten Wert zu halten.
		/// </summary>
		public int TargetADC;

		/// <summary>
		/// Der aktuell eingestellte Neingungswert in Prozent.
		/// </summary>
		public int CurrentInclination;

		/// <summary>
		/// Der anzufahrende Inklinationswert in Prozent.
		/// </summary>
		public int TargetInclination;

		/// <summary>
		/// Der Flag zeigt an ob eine Neigungseinstellung gerade durchgeführt wird.
		/// </summary>
		public bool InclinationActive;

		/// <summary>
		/// Der aktuelle Wert des integrierten Diagnosetools.
		/// </summary>
		public int ErrorCode;

		/// <summary>
		/// Liefert den Hash des Objekts.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = this.ErrorCode ^ this.CurrentInclination ^ this.CurrentADC;
			return hash;
		}

		/// <summary>
		///  Überprüft ob eine Objekt einem zweiten gleich ist.
		///  Ist das außenstehende Argument NULL muss der Rückgabewert auf FALSE gesetzt werden.
		/// </summary>
		public override bool Equals(Object o)
		{
			if (o != null && o.GetType() == typeof(StatusES4))
			{
				return this == ((StatusES4)o);
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Vergleicht Objekte auf Gleichheit.
		/// </summary>
		public static bool operator ==(StatusES4 st1, StatusES4 st2)
		{
			bool ok = true;
			if (st1.ADC1 != st2.ADC1)
			{
				ok = false;
			}
			if (st1.ADC2 != st2.ADC2)
			{
				ok = false;
			}
			if (st1.CurrentADC != st2.CurrentADC)
			{
				ok = false;
			}
			if (st1.TargetADC != st2.TargetADC)
			{
				ok = false;
			}
			if (st1.CurrentInclination != st2.CurrentInclination)
			{
				ok = false;
			}
			if (st1.TargetInclination != st2.TargetInclination)
			{
				ok = false;
			}
			if (st1.InclinationActive != st2.InclinationActive)
			{
				ok = false;
			}
			if (st1.ErrorCode != st2.ErrorCode)
			{
				ok = false;
			}
			return ok;
		}

		/// <summary>
		/// Vergleicht Objekte auf Ungleichheit.
		/// </summary>
		public static bool operator !=(StatusES4 st1, StatusES4 st2)
		{
			return !(st1 == st2);
		}
	};

	/// <summary>
	/// Der Event Handler der bei einem erfolgten Geräte-Scan aufgerufen wird.
	/// </summary>
	public delegate void DeviceDetectionDelegate(DeviceReader r, bool success);

	/// <summary>
	/// Der Event Handler der aufgerufen wird, wenn neue Daten vom Gerät eingetroffen sind.
	/// </summary>
	public delegate void DeviceNewDataDelegate(DeviceReader r);

	/// <summary>
	/// Der Event Handler der aufgerufen wird, wenn die Kommunikation mit dem Gerät fehlschlägt.
	/// </summary>
	public delegate void DeviceErrorDelegate(DeviceReader r, bool ConnectionLost);

	/// <summary>
	/// Mit dieser Klasse kann eine serielle ESA Schnittstelle geöffnet, das damit kompatible, physisch untersützte Gerät erkannt (wenn möglich) und schlussendlich seine Daten abgerufen werden.
	/// </summary>
	public partial class DeviceReader : IDisposable
	{
		/// <summary>
		/// Dem Objekt angegebene oder vom Benutzer gewählte DetectionDelegate.
		/// </summary>
		public DeviceDetectionDelegate DeviceDetection;

		/// <summary>
		/// Dem Objekt angegebene oder vom Benutzer gewählte NewDataDelegate.
		/// </summary>
		public DeviceNewDataDelegate DeviceNewData;

		/// <summary>
		/// Dem Objekt angegebene oder vom Benutzer gewählte ErrorDelegate.
		/// </summary>
		public DeviceErrorDelegate DeviceError;

		StatusST statusST;
		StatusES1 statusES1;
		StatusES2 statusES2;
		StatusES4 statusES4;

		/// <summary>
		/// wenn neue Daten von Gerät verfügbar sind.
		/// </summary>
		bool newData;

		string portname;

		GARVATRO.DeviceList.Device device;
		DeviceClass deviceClass;
		Thread _thread;
		bool terminate;
		bool _error;
		bool detectionMode;
		bool detectV2;
		bool trainingMode;
		bool doReset;
		bool resetResult;
		List<GARVATRO.DeviceList.Device> possibleDevices;

		public DeviceReader(string comport)
		{
			if (!Common.Initialized)
				throw new Exception("NOT INITIALIZED!");
			possibleDevices = new List<GARVATRO.DeviceList.Device>();
			newData = false;
			terminate = false;
			_error = false;
			detectionMode = false;
			doReset = false;
			trainingMode = false;
			portname = comport;
			// A deviceID of -1 means no device is selected. Valid, startTraining and reset all
			// require a value above 0.
			device.deviceID = -1;
			deviceClass.name = "";

			_thread = new Thread(new ThreadStart(execute));
			// This is a background thread, so it does not keep the process alive. It starts
			// polling straight from the constructor.
			_thread.IsBackground = true;
			_thread.Name = "DeviceReader::Thread " + portname;
			_thread.Start();
		}
		/// <summary>
		/// Mit diesem Aufruf kann eine Geräte-Erkennung durchgeführt werden.
		/// Es können auch mehrere Geräte bei einem Scan erkannt werden.
		/// Die Erkennung wird nur bei V2 Geräten garantiert.
		/// </summary>
		public void detectDevice()
		{
			detectV2 = true;
			detectionMode = true;
			device.deviceID = -1;
			deviceClass.name = "";
		}
		/// <summary>
		/// Bei einem vorher erfolgreich erkanntem Gerät, kann mit diesem Aufruf das Gerät in den Steuerungsmodus versetzt werden.
		/// Einmal im Steuerungsmodus, ist die detectDevice Funktion nicht mehr aufrufbar. Um das zu ermöglichen muss stopTraining aufgereffen werden.
		/// </summary>
		public void startTraining()
		{
			detectionMode = false;
			// Training starts only with a selected device. Otherwise the call only leaves
			// detection mode.
			if (device.deviceID > 0)
				trainingMode = true;
		}
		/// <summary>
		/// Schaltet den Steuerungsmodus des Geräts aus.
		/// Nach diesem Aufruf ist auch detectDevice wieder verfügbar.
		/// </summary>
		public void stopTraining()
		{
			trainingMode = false;
			detectionMode = false;
		}
		/// <summary>
		/// Setzt das gewählte Gerät zurück.
		/// </summary>
		public bool reset()
		{
			if (device.deviceID > 0)
			{
				// The caller is blocked in 10 ms steps until the reader thread clears doReset.
				// Only that thread clears it, so a call made on the reader thread itself would
				// never return.
				doReset = true;
				do
				{
					Thread.Sleep(10);
				} while (doReset);
				return resetResult;
			}
			return false;
		}

		/// <summary>
		/// Wählt ein möglichs Gerät aus um des weiteren Verwendung zu finden.
		/// </summary>
		/// <param name="dev">aus der möglichs verfügbaren Geräteliste dev</param>
		public void selectDevice(GARVATRO.DeviceList.Device dev)
		{
			int i = 0;
			while (i < possibleDevices.Count)
			{
				if (dev.deviceID == possibleDevices[i].deviceID)
				{
					break;
				}
				i++;
			}
			// Matching is by deviceID only. An ID not in the last scan leaves the current
			// selection unchanged.
			if (i < possibleDevices.Count)
			{
				device = possibleDevices[i];
				deviceClass = DeviceFactory.DeviceList.getClassByName(device.className);
			}
		}
		private Int32 StringToInt(string s)
		{
			// Leading zeros are stripped, and an all-zero or empty string becomes "0": "0042"
			// gives 42, "000" gives 0. Any other text throws FormatException or OverflowException,
			// which the parsers catch.
			s = s.TrimStart(new char[] { '0' });
			if (s == "")
				s = "0";
			return System.Convert.ToInt32(s);
		}

		/// <summary>
		/// Der Lese-Thread: öffnet die Schnittstelle, führt die Geräte-Erkennung durch, fragt im Steuerungsmodus die Gerätedaten ab und setzt das Gerät auf Wunsch zurück, bis terminate gesetzt ist.
		/// </summary>
		private void execute()
		{
			SerialPort port = null;
			bool inCM = false;
			bool first = false;
			try
			{
				port = new SerialPort(portname, 9600, Parity.None, 8, StopBits.One);
				port.NewLine = "\r\n";
				port.ReadTimeout = 1000;
				port.WriteTimeout = 1000;
				port.Open();
			}
			catch (Exception)
			{
				// If the port cannot be opened, the thread keeps running with port null. It only
				// idles and answers resets with false, and the error is reported once as not a
				// connection loss.
				port = null;
				_error = true;
				if (DeviceError != null)
					PELLERIX.Common.Helper.callDelegate(DeviceError, new object[] { this, false });
			}
			while (!terminate)
			{
				try
				{
					// Reset is checked first so it preempts training and detection. It is also
					// answered when there is no port, so reset() always returns.
					if (doReset)
					{
						// RS beendet auch den Steuerungsmodus, danach braucht das Gerät die Pause aus dem Katalog
						resetResult = port != null && request(port, "RS") == "ACK";
						inCM = false;
						if (port != null)
							Thread.Sleep(device.waitAfterRS);
						doReset = false;
					}
					else if (port == null)
					{
						Thread.Sleep(10);
					}
					else if (trainingMode)
					{
						if (!inCM)
						{
							// The catalog baud rate is set only when entering control mode. A
							// value of 0 or less keeps the 9600 the port was opened with.
							if (device.baudrate > 0)
								port.BaudRate = device.baudrate;
							if (request(port, "CM") == null)
								throw new TimeoutException();
							inCM = true;
							first = true;
						}
						bool ok = true;
						// The parsers work on copies, so a failed parse leaves the last published
						// value in place.
						StatusST st = statusST;
						StatusES1 es1 = statusES1;
						StatusES2 es2 = statusES2;
						StatusES4 es4 = statusES4;
						// &= does not short-circuit, so every command is still sent after a failed
						// parse. A silent device makes fields throw TimeoutException and lands in
						// the connection-lost handler. Only an unusable answer reaches the !ok
						// branch.
						ok &= parseST(request(port, "ST"), ref st);
						if (device.FeaturesCS.SupportsES1AndES2)
						{
							ok &= parseES1(request(port, "ES1"), ref es1);
							ok &= parseES2(request(port, "ES2"), ref es2);
							// ES4 is polled only for treadmills and cross ergometers with
							// inclination. Otherwise statusES4 keeps its default.
							if (deviceClass.IsTreadmill || deviceClass.IsCrossErgometerWithInclination)
								ok &= parseES4(request(port, "ES4"), ref es4);
						}
						// first forces one notification right after entering control mode, even if
						// nothing differs from the stored values.
						if (first || st != statusST || es1 != statusES1 || es2 != statusES2 || es4 != statusES4)
						{
							first = false;
							statusST = st;
							statusES1 = es1;
							statusES2 = es2;
							statusES4 = es4;
							newData = true;
							if (DeviceNewData != null)
								PELLERIX.Common.Helper.callDelegate(DeviceNewData, new object[] { this });
						}
						if (!ok)
						{
							// das Gerät antwortet, aber nicht verwertbar
							_error = true;
							if (DeviceError != null)
								PELLERIX.Common.Helper.callDelegate(DeviceError, new object[] { this, false });
						}
						// This is the poll interval for the status commands in control mode.
						Thread.Sleep(200);
					}
					else if (inCM)
					{
						// Steuerungsmodus verlassen
						inCM = false;
						// This branch runs before detection, so detectDevice waits until control
						// mode has been left. RS is sent only when the catalog entry asks for it.
						if (device.FeaturesCS.NeedsReset)
						{
							request(port, "RS");
							Thread.Sleep(device.waitAfterRS);
						}
					}
					else if (detectionMode)
					{
						detect(port);
						// Detection runs once per detectDevice call. The delegate gets true when
						// at least one catalog entry matched.
						detectionMode = false;
						if (DeviceDetection != null)
							PELLERIX.Common.Helper.callDelegate(DeviceDetection, new object[] { this, possibleDevices.Count > 0 });
					}
					else
					{
						Thread.Sleep(10);
					}
				}
				catch (Exception e) when (e is TimeoutException || e is System.IO.IOException || e is InvalidOperationException || e is UnauthorizedAccessException)
				{
					// keine Antwort mehr oder Schnittstelle weg: Verbindung verloren
					_error = true;
					trainingMode = false;
					detectionMode = false;
					inCM = false;
					// port is never reopened after this, so from here on the loop only idles and
					// resets return false.
					try { port.Close(); } catch (Exception) { }
					port = null;
					if (DeviceError != null)
						PELLERIX.Common.Helper.callDelegate(DeviceError, new object[] { this, true });
				}
			}
			if (port != null)
				port.Close();
		}

		/// <summary>
		/// Geräte-Erkennung: ID, KI (nur V2), CA, VE und SN abfragen und im Gerätekatalog suchen.
		/// </summary>
		private void detect(SerialPort port)
		{
			possibleDevices = new List<GARVATRO.DeviceList.Device>();
			_idVal = answerOrEmpty(request(port, "ID"));
			// Without an ID answer the device list stays empty and detection is reported as
			// failed.
			if (_idVal == "")
				return;
			string kiID = "";
			string name = "";
			_kiVal = "";
			if (detectV2)
			{
				_kiVal = answerOrEmpty(request(port, "KI"));
				// The KI answer is tab separated: the first field is the KI id, the second the
				// name. Without a KI answer only ID, CA and VE are used for the search.
				string[] ki = _kiVal.Split('\t');
				kiID = ki[0].Trim();
				name = ki.Length > 1 ? ki[1].Trim() : "";
				// ohne KI-Antwort ist es ein V1 Gerät
				detectV2 = kiID != "";
			}
			_caVal = answerOrEmpty(request(port, "CA"));
			_veVal = answerOrEmpty(request(port, "VE"));
			_snVal = answerOrEmpty(request(port, "SN"));
			GARVATRO.DeviceList.DeviceList list = DeviceFactory.DeviceList;
			if (list != null)
				possibleDevices = list.searchDevice(_idVal, kiID, name, StringToInt(leadingDigits(_caVal)), StringToInt(leadingDigits(_veVal)));
		}

		/// <summary>
		/// Sendet ein Kommando und liefert die Antwortzeile ohne CR/LF, null wenn das Gerät nicht antwortet.
		/// </summary>
		private string request(SerialPort port, string cmd)
		{
			// Stale bytes are dropped so the line read belongs to this command. A read timeout
			// after 1000 ms returns null; a write timeout is not caught here and reaches the loop
			// handler.
			port.DiscardInBuffer();
			port.Write(cmd + "\r\n");
			try
			{
				return port.ReadLine().Trim('\r', '\n');
			}
			catch (TimeoutException)
			{
				return null;
			}
		}

		private static string answerOrEmpty(string answer)
		{
			// No reply and "ERROR" both count as an empty answer.
			if (answer == null || answer == "ERROR")
				return "";
			return answer.Trim();
		}

		private static string leadingDigits(string s)
		{
			int n = 0;
			while (n < s.Length && char.IsDigit(s[n]))
				n++;
			return s.Substring(0, n);
		}

		/// <summary>
		/// Zeit im Format mm:ss (oder Sekunden) in Sekunden.
		/// </summary>
		private Int32 TimeToInt(string s)
		{
			// "12:34" gives 754 seconds and "90" gives 90. Parts after the second are ignored.
			string[] t = s.Trim().Split(':');
			if (t.Length > 1)
				return StringToInt(t[0]) * 60 + StringToInt(t[1]);
			return StringToInt(t[0]);
		}

		/// <summary>
		/// A null answer means no reply and is raised as TimeoutException. Fewer than count fields
		/// returns null, so the parser reports failure. Extra fields are kept, since ES1 reads
		/// beyond its minimum.
		/// </summary>
		private string[] fields(string answer, int count)
		{
			if (answer == null)
				throw new TimeoutException();
			string[] f = answer.Split('\t');
			if (f.Length < count)
				return null;
			for (int i = 0; i < f.Length; i++)
				f[i] = f[i].Trim();
			return f;
		}

		/// <summary>
		/// ST: Puls, RPM, Geschwindigkeit in 0,1 km/h, Strecke in 0,1 km, Leistung, Energie in kJ, mm:ss, aktuelle Leistung.
		/// </summary>
		private bool parseST(string answer, ref StatusST st)
		{
			string[] f = fields(answer, 8);
			if (f == null)
				return false;
			try
			{
				StatusST s = new StatusST();
				s.Pulse = StringToInt(f[0]);
				s.RPM = StringToInt(f[1]);
				// Speed and distance arrive in tenths: "125" gives 12.5.
				s.CurrentSpeed = StringToInt(f[2]) / 10.0;
				s.Distance = StringToInt(f[3]) / 10.0;
				s.Power = StringToInt(f[4]);
				s.Energy = StringToInt(f[5]);
				s.Time = TimeToInt(f[6]);
				s.CurrentPower = StringToInt(f[7]);
				st = s;
				return true;
			}
			catch (Exception e) when (e is FormatException || e is OverflowException)
			{
				return false;
			}
		}

		/// <summary>
		/// ES1: Trainingsmodus, Nachbelastung, Warmup/Cooldown, PWM und, wenn das Gerät die erweiterten Daten liefert, die Felder von ST.
		/// </summary>
		private bool parseES1(string answer, ref StatusES1 es1)
		{
			string[] f = fields(answer, 4);
			if (f == null)
				return false;
			try
			{
				StatusES1 s = new StatusES1();
				s.TrainingMode = StringToInt(f[0]);
				s.Recovery = StringToInt(f[1]) != 0;
				s.WarmUpCoolDown = StringToInt(f[2]);
				s.PWM = StringToInt(f[3]);
				// The extended fields exist only with at least 12 fields. Otherwise they stay 0.
				s.ExtendedData = f.Length >= 12;
				if (s.ExtendedData)
				{
					s.Pulse = StringToInt(f[4]);
					s.RPM = StringToInt(f[5]);
					s.Speed = StringToInt(f[6]) / 10.0;
					s.Distance = StringToInt(f[7]) / 10.0;
					s.TargetPower = StringToInt(f[8]);
					s.Energy = StringToInt(f[9]);
					s.Time = TimeToInt(f[10]);
					s.CurrentPower = StringToInt(f[11]);
				}
				es1 = s;
				return true;
			}
			catch (Exception e) when (e is FormatException || e is OverflowException)
			{
				return false;
			}
		}

		/// <summary>
		/// ES2: Nachbelastung aktiv, Zeit, Puls, Startpuls, Endpuls, Fitnessnote.
		/// </summary>
		private bool parseES2(string answer, ref StatusES2 es2)
		{
			string[] f = fields(answer, 6);
			if (f == null)
				return false;
			try
			{
				StatusES2 s = new StatusES2();
				s.RecoveryActive = StringToInt(f[0]) != 0;
				s.Time = TimeToInt(f[1]);
				s.Pulse = StringToInt(f[2]);
				s.StartPulse = StringToInt(f[3]);
				s.EndPulse = StringToInt(f[4]);
				// Invariant culture reads "87.5" the same on every system locale.
				s.FitnessNote = System.Convert.ToDouble(f[5], System.Globalization.CultureInfo.InvariantCulture);
				es2 = s;
				return true;
			}
			catch (Exception e) when (e is FormatException || e is OverflowException)
			{
				return false;
			}
		}

		/// <summary>
		/// ES4: ADC1, ADC2, aktueller und Soll-ADC, aktuelle und Soll-Neigung, Neigungseinstellung aktiv, Fehlercode.
		/// </summary>
		private bool parseES4(string answer, ref StatusES4 es4)
		{
			string[] f = fields(answer, 8);
			if (f == null)
				return false;
			try
			{
				StatusES4 s = new StatusES4();
				s.ADC1 = StringToInt(f[0]);
				s.ADC2 = StringToInt(f[1]);
				s.CurrentADC = StringToInt(f[2]);
				s.TargetADC = StringToInt(f[3]);
				s.CurrentInclination = StringToInt(f[4]);
				s.TargetInclination = StringToInt(f[5]);
				s.InclinationActive = StringToInt(f[6]) != 0;
				s.ErrorCode = StringToInt(f[7]);
				es4 = s;
				return true;
			}
			catch (Exception e) when (e is FormatException || e is OverflowException)
			{
				return false;
			}
		}

		/// <summary>
		/// Liefert wahlwers, ob ein gültiges Gerät identifiziert wurde.
		/// </summary>
		public bool Valid
		{
			get { return device.deviceID > 0; }
		}
		/// <summary>
		/// Das Gerät das gefunden wurde.
		/// </summary>
		public GARVATRO.DeviceList.Device DeviceInfo
		{
			get { return device; }
		}
		/// <summary>
		/// Die Geräteklasse.
		/// </summary>
		public DeviceClass DeviceClassInfo
		{
			get { return deviceClass; }
		}
		/// <summary>
		/// Die Liste der Geräte, die beim letzten Scan gefunden wurden.
		/// </summary>
		public List<GARVATRO.DeviceList.Device> PossibleDevices
		{
			get { return possibleDevices; }
		}

		/// <summary>
		/// Liefert wahlwers, ob neue Daten verfügbar sind.
		/// </summary>
		public bool NewData
		{
			get
			{
				// The flag is read and cleared in one step, so each change is reported to a single
				// poll.
				return Interlocked.Exchange(ref newData, false);
			}
		}
		/// <summary>
		/// Der aktuelle Status des verbundenen Geräts.
		/// </summary>
		public StatusST ST
		{
			get { return statusST; }
		}

		/// <summary>
		/// Der StatusES1 des verbundenen Geräts.
		/// </summary>
		public StatusES1 ES1
		{
			get { return statusES1; }
		}

		/// <summary>
		/// Der StatusES2 des verbundenen Geräts.
		/// </summary>
		public StatusES2 ES2
		{
			get { return statusES2; }
		}

		/// <summary>
		/// Der StatusES4 des verbundenen Geräts.
		/// </summary>
		public StatusES4 ES4
		{
			get { return statusES4; }
		}

		/// <summary>
		/// Liefert wahlwers, ob das verbundene Gerät aktuell läuft.
		/// </summary>
		public bool Running
		{
			// This is based on the ST values only.
			get { return (statusST.RPM > 0) || (statusST.CurrentSpeed > 0.0); }
		}

		/// <summary>
		/// Liefert wahlwers, ob das Gerätescan-Modus betrieben wird.
		/// </summary>
		public bool DetectionMode
		{
			get { return detectionMode; }
		}

		/// <summary>
		/// Liefert wahlwers, ob der Steuerungsmodus betrieben wird.
		/// </summary>
		public bool TrainingMode
		{
			get { return trainingMode; }
		}

		/// <summary>
		/// Wenn Kommunikation fehlschlägt.
		/// </summary>
		public bool Error
		{
			get { return _error; }
		}

		/// <summary>
		/// Der aktuell verwendete COM-Port-Name.
		/// </summary>
		public string PortName
		{
			get { return portname; }
		}
		private string _idVal;
		/// <summary>
		/// Die Identifikations-Nummer des Geräts.
		/// </summary>
		public string IDValue
		{
			get { return _idVal; }
		}
		private string _kiVal;
		/// <summary>
		/// Die Kunden-Informations-Nummer des Geräts.
		/// </summary>
		public string KIValue
		{
			get { return _kiVal; }
		}
		private string _veVal;
		/// <summary>
		/// Die Gerätenummer des Geräts.
		/// </summary>
		public string VEValue
		{
			get { return _veVal; }
		}
		private string _caVal;
		/// <summary>
		/// Die Klassenbezeichnung des Geräts.
		/// </summary>
		public string CAValue
		{
			get { return _caVal; }
		}
		private string _snVal;
		/// <summary>
		/// Die Seriennummer des Geräts.
		/// </summary>
		public string SNValue
		{
			get { return _snVal; }
		}

		protected virtual void Dispose(bool b)
		{
			if (b)
			{
				// This only signals the reader thread, which closes the port after its current
				// pass. Dispose does not wait for it.
				terminate = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
