using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using InTheHand.Net;

using GARVATRO.Device;


namespace PELLERIX.BrilaNo
{
    /// <summary>
    /// The worker and the port access of the console. The console speaks lines ending in CRLF and
    /// answers one command at a time; the worker is the only one talking to it: it connects,
    /// reads the identity (ID, KI, CA, SN, VE), authenticates, then sends the queued commands
    /// (lights from writeLine, and the host's own commands in GARVATRO mode) and polls the live
    /// values (ES1) and the touch keys (TIKP). A firmware update takes the console over its COM
    /// port with Kermit.
    /// </summary>
    public partial class ZalvevexDevice2
    {
        /* results of OnUpdateDone */
        public const int UpdateSucceeded = 1;
        public const int UpdateNoImage = -1;
        public const int UpdateNoPort = -2;
        public const int UpdateAborted = -3;
        public const int UpdateNoAnswer = -4;
        public const int UpdateStopped = -5;

        /* timing, in ms */
        private const int replyTimeout = 1000;
        private const int pollInterval = 100;
        private const int silenceLimit = 5000;
        private const int reconnectDelay = 2000;
        private const int kermitTries = 5;

        /// <summary>Seconds getPacket waits for a frame; the receiver's TIME once it is known.</summary>
        private int packetTimeout = 5;
        /// <summary>Set when a frame was read: the console's end-of-line after it is no text.</summary>
        private bool frameEnded;
        private string lastData;

        private void workerExec()
        {
            // canWork is set by the constructor, so a Dispose that comes before this task runs
            // stops it at once.
            working = true;
            long lastPoll = 0;
            int sentPower = -1;
            bool lightShown = false;
            bool standbyShown = false;
            try
            {
                while (canWork)
                {
                    // ############ firmware update over the COM port ############
                    if (doUpdate)
                    {
                        doUpdate = false;
                        runUpdate();
                        continue;
                    }
                    // ############ connect and init ############
                    if (!isOpen())
                    {
                        initDone = false;
                        authenticated = false;
                        if (connect())
                        {
                            initDevice();
                            lastPoll = 0;
                            sentPower = -1;
                            lightShown = false;
                            standbyShown = false;
                        }
                        else
                        {
                            pause(reconnectDelay);
                        }
                        continue;
                    }
                    if (!initDone)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    // ############ queued commands, one at a time ############
                    string cmd = null;
                    lock (inputQueue)
                    {
                        if (inputQueue.Count > 0)
                            cmd = inputQueue.Dequeue();
                    }
                    if (cmd != null)
                    {
                        string reply = request(cmd, false);
                        // Only in GARVATRO mode the host waits for the console's own answer.
                        if (inGARVATROMode && reply != null)
                        {
                            lock (outputQueue)
                            {
                                outputQueue.Enqueue(reply + "\r\n");
                            }
                        }
                        continue;
                    }
                    // ############ lights, standby ############
                    if (hasLightShow != lightShown)
                    {
                        lightShown = hasLightShow;
                        if (lightShown)
                            initKeyLight();
                    }
                    if (standby != standbyShown)
                    {
                        standbyShown = standby;
                        showStandby(standbyShown);
                    }
                    // ############ live values and keys ############
                    if (authenticated && !inGARVATROMode && !updateMode)
                    {
                        if (_power != sentPower)
                        {
                            sentPower = _power;
                            request("PW" + sentPower.ToString(), true);
                        }
                        long l = DateTime.Now.Ticks;
                        if ((l - lastPoll) >= pollInterval * 10000L)
                        {
                            lastPoll = l;
                            pollData();
                            pollKeys(lightShown && !standbyShown);
                        }
                        // A console that stopped answering is closed; the next pass connects again.
                        if ((DateTime.Now.Ticks - _lastRead) > silenceLimit * 10000L)
                        {
                            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "console does not answer");
                            close();
                            continue;
                        }
                    }
                    Thread.Sleep(10);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("ZalvevexDevice2::workerExec -> " + ex.Message);
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
            }
            working = false;
        }

        /// <summary>
        /// Raises an event through the synchronization context of the thread that created the
        /// device when it has one, posted, so that the worker never waits for that thread; else here.
        /// </summary>
        private void raise(Delegate handler, params object[] args)
        {
            if (context != null)
                context.Post(delegate { handler.DynamicInvoke(args); }, null);
            else
                handler.DynamicInvoke(args);
        }

        /// <summary>Sleeps up to ms, ending early when the worker is asked to stop.</summary>
        private void pause(int ms)
        {
            for (int i = 0; i < ms && canWork; i += 10)
                Thread.Sleep(10);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool connect()
        {
            nextConnectionIndex++;
            if (btPort != null)
            {
                btPort.Dispose();
                btPort = null;
            }
            btPort = new BTPort(new BluetoothAddress(_portAddress));
            btPort.beginOpen();
            while (btPort.isPending() && canWork)
                Thread.Sleep(10);
            if (btPort.isOpen())
            {
                errorOpening = false;
                DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "connected to " + btPort.DeviceName);
                return (true);
            }
            errorOpening = true;
            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "open failed: " + btPort.LastExceptionMessage);
            return (false);
        }

        /// <summary>
        /// Reads the identity, then authenticates. A console that answers no ID is closed and
        /// tried again; one whose version cannot be read runs an inconsistent firmware and is not
        /// authenticated. A device that does not pass the authentication is a plain GARVATRO
        /// ergometer: its commands are passed through (not in update mode).
        /// </summary>
        private void initDevice()
        {
            inGARVATROMode = false;
            inconsistentState = false;
            lastData = null;
            string id = request("ID", true);
            if (id == null)
            {
                DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "console does not answer");
                close();
                return;
            }
            _id = value(id);
            string ki = value(request("KI", true));
            _ki = (ki.IndexOf('\t') >= 0) ? ki.Substring(ki.IndexOf('\t') + 1) : ki;
            _ca = value(request("CA", true));
            uint.TryParse(value(request("SN", true)), out _sn);
            string[] ve = value(request("VE", true)).Split('\t');
            _pv = version(ve[0]);
            _dv = (ve.Length > 1) ? version(ve[1]) : 0;
            if (_pv < 0)
            {
                _pv = 0;
                inconsistentState = true;
                DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "inconsistent firmware");
            }
            else
            {
                authenticate();
            }
            if (!authenticated && !inconsistentState && !updateMode)
            {
                inGARVATROMode = true;
            }
            // A start without RS: distance counts from the console's present value.
            _distanceOffset = -1;
            _strokesOffset = -1;
            lastCalculation = DateTime.Now.Ticks;
            _lastRead = DateTime.Now.Ticks;
            _lastWrite = DateTime.Now.Ticks;
            initDone = true;
            DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "Init console done");
            if (initDoneEvent != null)
                raise(initDoneEvent, this, EventArgs.Empty);
        }

        private static string value(string reply)
        {
            if (reply == null || reply == "ERROR")
                return ("");
            return (reply);
        }

        /// <summary>"hhll", two decimal bytes (as VE answers): "1724" is 0x1118. -1 if unreadable.</summary>
        private static int version(string s)
        {
            int hi, lo;
            if (s.Length == 4 && int.TryParse(s.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out hi) && int.TryParse(s.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out lo))
                return ((hi << 8) | lo);
            return (-1);
        }

        /// <summary>
        /// Challenge and answer: the console proves itself by returning the SHA-256 of the random
        /// challenge followed by its ID and serial number.
        /// </summary>
        private void authenticate()
        {
            byte[] challenge = RandomNumberGenerator.GetBytes(16);
            string answer = request("AU" + GARVATRO.Device.Common.toHex(challenge, false), true);
            byte[] identity = Encoding.ASCII.GetBytes(_id + _sn.ToString());
            byte[] all = new byte[challenge.Length + identity.Length];
            challenge.CopyTo(all, 0);
            identity.CopyTo(all, challenge.Length);
            string expected = GARVATRO.Device.Common.toHex(SHA256.HashData(all), false);
            if (answer != null && string.Equals(answer, expected, StringComparison.OrdinalIgnoreCase))
            {
                authenticated = true;
                DeviceFactory.Instance.emitCommunicationLog("", _portAddress, true, "authenticated");
                if (authenticationEvent != null)
                    raise(authenticationEvent, this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The live values: ES1 answers 0, 0, 0, pwm, pulse, rpm, speed x 10, distance / 100 m,
        /// power, energy / 1000, mm:ss, current power. Distance counts from its offset; time and
        /// energy add up here while in CM and pedalling.
        /// </summary>
        private void pollData()
        {
            string reply = request("ES1", false);
            if (reply == null)
                return;
            string[] f = reply.Split('\t');
            if (f.Length < 12)
                return;
            double v;
            int.TryParse(f[3], out _pwm);
            int.TryParse(f[4], out _pulse);
            int.TryParse(f[5], out _rpm);
            if (double.TryParse(f[6], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                _speed = v / 10;
            if (double.TryParse(f[7], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                if (_distanceOffset < 0)
                    _distanceOffset = v * 100;
                _distance = v * 100 - _distanceOffset;
            }
            if (double.TryParse(f[11], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                _currentpower = v;
            long l = DateTime.Now.Ticks;
            if (inCM && _rpm > 0)
            {
                double seconds = (l - lastCalculation) / 10000000.0;
                _timeInSeconds += seconds;
                _energy += _currentpower * seconds;
                if (_currentpower > _maxPower)
                    _maxPower = (int)Math.Round(_currentpower);
                if (_timeInSeconds > 0)
                    _avPower = (int)Math.Round(_energy / _timeInSeconds);
            }
            lastCalculation = l;
            if (reply != lastData)
            {
                lastData = reply;
                if (dataEvent != null)
                    dataEvent(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// TIKP answers the touch state in hex: keys, wheel position and, if sent, the panels.
        /// lights: the light show is drawn and not in standby, so the keys may change the lights.
        /// </summary>
        private unsafe void pollKeys(bool lights)
        {
            string reply = request("TIKP", false);
            if (reply == null || reply.Length < 4)
                return;
            byte nkeys, nwheel, npanels;
            if (!byte.TryParse(reply.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nkeys)
                || !byte.TryParse(reply.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nwheel))
                return;
            if (reply.Length >= 6 && byte.TryParse(reply.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out npanels))
                panels = npanels;
            _touchState[0] = nkeys;
            _touchState[1] = nwheel;
            // The lights compare with the keys and wheel held so far, so they go first.
            if (lights)
                updateKeyLight(nwheel, nkeys);
            if (nkeys != keys)
            {
                keys = nkeys;
                if (keysEvent != null)
                    keysEvent(nkeys);
            }
            if (nwheel != wheel)
            {
                wheel = nwheel;
                if (wheelEvent != null)
                    wheelEvent(nwheel);
            }
        }

        /// <summary>Standby dims text and logo to the lowest level and darkens keys and rings; leaving it redraws the base lighting.</summary>
        private void showStandby(bool on)
        {
            if (on)
            {
                foreach (DisplayLevelElements e in Enum.GetValues(typeof(DisplayLevelElements)))
                {
                    setDisplayLevel(e, (e == DisplayLevelElements.DisplayText || e == DisplayLevelElements.ElnerioLogo) ? DisplayBrightness.Lowest : DisplayBrightness.No);
                }
                updateDisplay();
            }
            else
            {
                resetLight = true;
                initKeyLight();
            }
        }

        /// <summary>
        /// Other consoles got every light command at once. EE20R takes them together: each
        /// changed group is sent here, element by element, with the values last set.
        /// </summary>
        internal void updateDisplay()
        {
            if (_id != "EE20R")
                return;
            if (keyLevelChanged)
            {
                keyLevelChanged = false;
                sendLevels(DisplayLevelElements.Button1, DisplayLevelElements.Button2, DisplayLevelElements.Button3, DisplayLevelElements.Button4,
                    DisplayLevelElements.Button5, DisplayLevelElements.Button6, DisplayLevelElements.Button7, DisplayLevelElements.Button8);
            }
            if (miscLevelChanged)
            {
                miscLevelChanged = false;
                sendLevels(DisplayLevelElements.ElnerioLogo, DisplayLevelElements.DisplayText);
            }
            if (ringLevelChanged)
            {
                ringLevelChanged = false;
                sendLevels(DisplayLevelElements.ExternRingUpper, DisplayLevelElements.ExternRingLower, DisplayLevelElements.InternRingUpper, DisplayLevelElements.InternRingLower);
            }
            if (ringColorChanged)
            {
                ringColorChanged = false;
                sendColors(DisplayColorElements.ExternRingUpper, DisplayColorElements.ExternRingLower, DisplayColorElements.InternRingUpper, DisplayColorElements.InternRingLower);
            }
            if (keyColorChanged)
            {
                keyColorChanged = false;
                sendColors(DisplayColorElements.ColorKey1);
            }
        }

        /* the element codes of setDisplayLevel and setDisplayColor, by enum value */
        private static readonly string[] levelCodes = { "B1", "B2", "B3", "B4", "B5", "B6", "B7", "B8", "LK", "DT", "LT", "LB", "LU", "LL" };
        private static readonly string[] colorCodes = { "C1", "CT", "CB", "CU", "CL" };

        private void sendLevels(params DisplayLevelElements[] elements)
        {
            foreach (DisplayLevelElements e in elements)
            {
                if (displayLevels.ContainsKey(e) && displayLevels[e] != DisplayBrightness.NotSet)
                    writeLine("TI" + levelCodes[(int)e] + ((int)displayLevels[e]).ToString());
            }
        }

        private void sendColors(params DisplayColorElements[] elements)
        {
            foreach (DisplayColorElements e in elements)
            {
                if (displayColors.ContainsKey(e) && displayColors[e] >= 0)
                    writeLine("TI" + colorCodes[(int)e] + displayColors[e].ToString());
            }
        }

        /// <summary>
        /// Queues a command line for the console; the worker sends it when the console is free.
        /// False when no port is open.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool writeLine(string line)
        {
            if (!isOpen())
                return (false);
            lock (inputQueue)
            {
                inputQueue.Enqueue(line + "\r\n");
            }
            return (true);
        }

        /// <summary>
        /// Sends one command (a line ending is added when it has none) and waits for the answer
        /// line. Null when it cannot be sent (the port is closed) or no answer comes in time.
        /// </summary>
        private unsafe string request(string cmd, bool log)
        {
            if (!cmd.EndsWith("\n") && !cmd.EndsWith("\r"))
                cmd += "\r\n";
            lastCmd = cmd.TrimEnd('\r', '\n');
            byte[] bytes = Encoding.ASCII.GetBytes(cmd);
            bool written;
            fixed (byte* b = bytes)
            {
                written = writeBuf(b, bytes.Length, false);
            }
            if (!written)
            {
                close();
                return (null);
            }
            _lastWrite = DateTime.Now.Ticks;
            StringBuilder line = new StringBuilder();
            byte c;
            long end = DateTime.Now.Ticks + replyTimeout * 10000L;
            while (canWork && DateTime.Now.Ticks < end)
            {
                if (!readChar(&c))
                {
                    Thread.Sleep(1);
                    continue;
                }
                if (c == '\n')
                {
                    _lastRead = DateTime.Now.Ticks;
                    string reply = line.ToString().TrimEnd('\r');
                    if (log)
                        DeviceFactory.Instance.emitCommunicationLog("", _portAddress, false, lastCmd + " < " + reply);
                    return (reply);
                }
                line.Append((char)c);
            }
            return (null);
        }

        /// <summary>Writes to the COM port when it is open, else to the Bluetooth port; log puts the bytes into the communication log.</summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe private bool writeBuf(byte* buf, int len, [MarshalAs(UnmanagedType.U1)] bool log)
        {
            bool result;
            if (serialPort != null && Native.SerialPortIsOpen(serialPort))
            {
                result = Native.SerialPortWrite(serialPort, buf, len);
            }
            else if (btPort != null && btPort.isOpen())
            {
                result = btPort.writeBuf(buf, len);
            }
            else
            {
                result = false;
            }
            if (log)
            {
                DeviceFactory.Instance.emitCommunicationLog(updateComPort, _portAddress, true, GARVATRO.Device.Common.toHex(buf, len));
            }
            return (result);
        }

        /// <summary>
        /// Reads the next Kermit frame into the packet buffer and returns it (MARK first), or null
        /// when none comes within packetTimeout seconds. Bytes outside a frame are what the console
        /// prints; with emitBytes they go to OnByteRead. A MARK always starts a new frame.
        /// </summary>
        unsafe private byte* getPacket([MarshalAs(UnmanagedType.U1)] bool emitBytes)
        {
            byte* frame = (byte*)packet;
            int n = 0;
            int len = 0;
            byte c;
            long end = DateTime.Now.Ticks + packetTimeout * 10000000L;
            while (canWork && DateTime.Now.Ticks < end)
            {
                if (!readChar(&c))
                {
                    Thread.Sleep(1);
                    continue;
                }
                if (c == Kermit.MARK)
                {
                    frame[0] = c;
                    n = 1;
                    continue;
                }
                if (n == 0)
                {
                    if (emitBytes && onByteRead != null && !(frameEnded && (c == '\r' || c == '\n')))
                        raise(onByteRead, c);
                    frameEnded = false;
                    continue;
                }
                frame[n++] = c;
                if (n == 2)
                {
                    len = Kermit.unchar(c);
                    if (len < 3 || len > Kermit.MAXLEN)
                        n = 0;
                }
                else if (n == len + 2)
                {
                    frameEnded = true;
                    return (frame);
                }
            }
            return (null);
        }

        /// <summary>
        /// Sends p until the console acknowledges it (an ACK of p, or a NAK of the next packet),
        /// at most kermitTries times. The answer comes back in answer.
        /// </summary>
        private unsafe int sendPacket(Kermit kermit, Packet p, out Packet answer)
        {
            answer = null;
            for (int tries = 0; tries < kermitTries && canWork; tries++)
            {
                fixed (byte* b = p.Data)
                {
                    if (!writeBuf(b, p.Data.Length, false))
                        return (UpdateNoAnswer);
                }
                while (canWork)
                {
                    Packet a = Packet.read(kermit, getPacket(true));
                    // Nothing in time, or a damaged frame: send again.
                    if (a == null)
                        break;
                    if (a.Type == 'E')
                    {
                        answer = a;
                        return (UpdateAborted);
                    }
                    if ((a.Type == 'Y' && a.Seq == p.Seq) || (a.Type == 'N' && a.Seq == ((p.Seq + 1) & 63)))
                    {
                        answer = a;
                        return (UpdateSucceeded);
                    }
                    if (a.Type == 'N')
                        break;
                    // An ACK of an earlier packet: keep waiting.
                }
            }
            return (canWork ? UpdateNoAnswer : UpdateStopped);
        }

        /// <summary>
        /// The firmware update: the Bluetooth link gives way to the COM port, the image goes out
        /// with Kermit (Send-Init, file header, data, end of file, end of transfer), the port is
        /// closed again and OnUpdateDone reports the result.
        /// </summary>
        private unsafe void runUpdate()
        {
            int result = transfer();
            if (serialPort != null)
            {
                Native.SerialPortClose(serialPort);
                serialPort = null;
            }
            if (result == UpdateSucceeded)
                inconsistentState = false;
            DeviceFactory.Instance.emitCommunicationLog(updateComPort, _portAddress, true, "firmware update result " + result.ToString());
            if (updateDoneEvent != null)
                raise(updateDoneEvent, result);
        }

        private unsafe int transfer()
        {
            byte[] image = updateFileBlob;
            string name = "FIRMWARE.BIN";
            if (image == null)
            {
                try
                {
                    image = System.IO.File.ReadAllBytes(updateFilename);
                    name = System.IO.Path.GetFileName(updateFilename);
                }
                catch (Exception ex)
                {
                    DeviceFactory.Instance.emitCommunicationLog(updateComPort, _portAddress, true, "firmware file: " + ex.Message);
                    return (UpdateNoImage);
                }
            }
            // The console's serial channel is taken over by the COM port.
            if (btPort != null)
            {
                btPort.close();
                btPort.Dispose();
                btPort = null;
            }
            initDone = false;
            authenticated = false;
            try
            {
                serialPort = Native.SerialPortOpen(updateComPort, 115200);
            }
            catch (Exception ex)
            {
                DeviceFactory.Instance.emitCommunicationLog(updateComPort, _portAddress, true, "open failed: " + ex.Message);
                return (UpdateNoPort);
            }
            progress = 0;
            if (progressEvent != null)
                raise(progressEvent, progress);

            Kermit kermit = new Kermit();
            packetTimeout = kermit.Timeout;
            Packet answer;
            int seq = 0;
            int result = sendPacket(kermit, new Packet(kermit, seq, 'S', kermit.sendInit()), out answer);
            if (result == UpdateSucceeded)
            {
                // The fields of the answer to Send-Init are literal: its DATA field, undecoded.
                kermit.accept(answer.Data[4..^1]);
                packetTimeout = Math.Max(1, kermit.Timeout);
                seq++;
                result = sendPacket(kermit, new Packet(kermit, seq, 'F', Encoding.ASCII.GetBytes(name)), out answer);
            }
            int pos = 0;
            while (result == UpdateSucceeded && pos < image.Length)
            {
                seq++;
                Packet d = new Packet(kermit, seq, 'D', image, pos, image.Length);
                result = sendPacket(kermit, d, out answer);
                if (result == UpdateSucceeded)
                {
                    pos = d.Next;
                    int p = (int)((long)pos * 100 / image.Length);
                    if (p != progress)
                    {
                        progress = p;
                        if (progressEvent != null)
                            raise(progressEvent, progress);
                    }
                }
            }
            if (result == UpdateSucceeded)
            {
                seq++;
                result = sendPacket(kermit, new Packet(kermit, seq, 'Z', new byte[0]), out answer);
            }
            if (result == UpdateSucceeded)
            {
                seq++;
                result = sendPacket(kermit, new Packet(kermit, seq, 'B', new byte[0]), out answer);
            }
            if (result == UpdateAborted && answer != null)
            {
                DeviceFactory.Instance.emitCommunicationLog(updateComPort, _portAddress, false, "aborted: " + Encoding.ASCII.GetString(answer.Payload));
            }
            else if (result == UpdateNoAnswer)
            {
                // Tell the console the transfer is given up.
                Packet e = new Packet(kermit, seq, 'E', Encoding.ASCII.GetBytes("no answer"));
                fixed (byte* b = e.Data)
                {
                    writeBuf(b, e.Data.Length, false);
                }
            }
            return (result);
        }

        /// <summary>
        /// Closes the Bluetooth link; the worker, while it runs, connects again. The COM port of a
        /// firmware update is closed by the update itself.
        /// </summary>
        public void close()
        {
            initDone = false;
            authenticated = false;
            if (btPort != null)
                btPort.close();
        }

        private unsafe void disposeUnmanaged()
        {
            close();
            if (btPort != null)
            {
                btPort.Dispose();
                btPort = null;
            }
            if (serialPort != null)
            {
                Native.SerialPortClose(serialPort);
                serialPort = null;
            }
            if (packet != null)
            {
                Native.delete(packet);
                packet = null;
            }
            if (_touchState != null)
            {
                Native.delete(_touchState);
                _touchState = null;
            }
        }
    }
}
