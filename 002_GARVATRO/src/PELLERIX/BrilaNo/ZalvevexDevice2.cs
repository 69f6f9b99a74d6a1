/*
 * Keeps one device connection over either a native serial port or a Bluetooth port. It answers
 * text commands given to WriteFile with replies that ReadFile returns, built from training values
 * such as power, rpm, pulse, distance and strokes. It also mirrors the state of the button, ring,
 * text and logo lights. The constructor allocates native buffers, fills the light caches and then
 * starts workerExec as a long-running task, which can reach the same fields as the public members.
 * Light changes go through setDisplayLevel and setDisplayColor: for the EE20R id they set changed
 * flags, otherwise they write TI commands. Dispose clears canWork and waits for the working flag
 * to drop before calling disposeUnmanaged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

using GARVATRO.Device;


namespace PELLERIX.BrilaNo
{
    public partial class ZalvevexDevice2 : IDisposable
    {
        /// <summary>
        /// Backing delegates for the public events further down. Their add and remove accessors do
        /// nothing but combine handlers into these fields or take them out.
        /// </summary>
        private System.EventHandler dataEvent;
        private System.EventHandler authenticationEvent;
        private System.EventHandler initDoneEvent;
        private ByteReadEvent onByteRead;
        private WheelEvent wheelEvent;
        private KeysEvent keysEvent;
        private UpdateProgressEvent progressEvent;
        private UpdateDoneEvent updateDoneEvent;

        /* data of device */

        private int _power;
        /// <summary>
        /// _power is the requested power. It is 25 after construction and after RS, and PW changes
        /// it in CM mode. _currentpower is reported on its own, rounded, as the last field of the
        /// ST and PW replies.
        /// </summary>
        private double _currentpower;
        private int _rpm;
        private int _pulse;
        private long lastCalculation;
        /// <summary>
        /// Rounded to whole seconds and shown as mm:ss in the ST, ES1, ES3 and PW replies. For
        /// example, 125.4 rounds to 125, which is 2 minutes and 5 seconds, giving 02:05.
        /// </summary>
        private double _timeInSeconds;
        /// <summary>
        /// Replies send Math.Round(_energy / 1000), so 12400 is sent as 12.
        /// </summary>
        private double _energy;
        /// <summary>
        /// Replies send Math.Round(_speed * 10), so 12.34 is sent as 123.
        /// </summary>
        private double _speed;
        /// <summary>
        /// Replies send Math.Round(_distance / 100), so 2549 is sent as 25 and 2551 as 26.
        /// </summary>
        private double _distance;
        /// <summary>
        /// RS sets this to -1, the same value it gives _strokesOffset.
        /// </summary>
        private double _distanceOffset; // if init without reset,where the distance should start
        private int _pwm;
        private int _strokes;
        private int _strokesOffset; // if init without reset
        private int _lStrokes;
        private int _spm;
        private int _avPower;
        private int _maxPower;
        private int _strokeLength;
        /// <summary>
        /// RS sets this to 1. For the EE20R id, PW sets it to power / 25 using integer division, so
        /// a power of 110 gives 4 and a power of 20 gives 0.
        /// </summary>
        private int _brakeLevel;
        private int _displayPower; // just for display

        private int _displayPulse;
        /// <summary>
        /// Set by the CM command and cleared by RS. PW changes power only while this is true, and
        /// initKeyLight lights Button2 and Button5 from it instead of from activeKeys.
        /// </summary>
        private bool inCM;

        /// <summary>
        /// Points to two bytes from Native.AllocBytes, allocated in the constructor. TIKP returns
        /// them as hex.
        /// </summary>
        private unsafe byte* _touchState;

        /// <summary>
        /// While true, WriteFile skips its own command handling, queues the raw string on
        /// inputQueue and queues no reply.
        /// </summary>
        private bool inGARVATROMode;

        /* device info */
        private string _id;
        /// <summary>
        /// _pv gates behaviour in two places. Light commands run only when it is above 4000, unless
        /// the id is EE20R. Firmware updates need it to be at least 4376, unless inconsistentState
        /// is set. VE reports it as two two-digit parts.
        /// </summary>
        private int _pv;
        private int _dv;
        /// <summary>
        /// Returned by ELNERIOID. For the EE20R id it is also sent after a tab in the KI reply.
        /// </summary>
        private string _ki;
        private string _ca;
        private int _ds;
        private int _bm;
        /// <summary>
        /// Returned by SN, and by the SN command only for the EE20R id.
        /// </summary>
        private uint _sn;

        public int ProtocolVersion
        {
            get
            {
                return (_pv);
            }
        }

        public int DeviceVersion
        {
            get
            {
                return (_dv);
            }
        }

        public string DeviceID
        {
            get
            {
                return (_id);
            }
        }

        public string ELNERIOID
        {
            get
            {
                return (_ki);
            }
        }

        public string CA
        {
            get
            {
                return (_ca);
            }
        }

        public uint SN
        {
            get
            {
                return (_sn);
            }
        }


        private long _lastRead = 0;
        private long _lastWrite = 0;

        /* buffers to around the 2208 only sends one command at a time */
        private Queue<string> inputQueue = new Queue<string>();
        /// <summary>
        /// Outside GARVATRO mode, each WriteFile call adds one reply to outputQueue, and that reply
        /// may be an empty string. ReadFile removes replies in FIFO order. inputQueue only receives
        /// raw strings while in GARVATRO mode.
        /// </summary>
        private Queue<string> outputQueue = new Queue<string>();

        /// <summary>
        /// readChar and isOpen check this native port before btPort. If both are open, the serial
        /// port wins.
        /// </summary>
        private unsafe WMLib.SerialPort* serialPort;
        private BTPort btPort = null;

        private string lastCmd;

        private int nextConnectionIndex;

        /// <summary>
        /// Once this is true, WriteFile's default reply becomes ERROR instead of an empty string.
        /// Commands are parsed only if initDone is true as well.
        /// </summary>
        private bool authenticated = false;
        private bool errorOpening = false;
        private bool initDone = false;

        /// <summary>
        /// Created as the last step of the constructor with LongRunning, which tells the scheduler
        /// that workerExec should get a dedicated thread rather than a pool slot.
        /// </summary>
        private Task worker = null;
        /// <summary>The synchronization context of the thread that created the device, or null.</summary>
        private System.Threading.SynchronizationContext context;
        /// <summary>
        /// disposeManaged clears canWork and then polls working every 100 ms. It continues only
        /// once working is false.
        /// </summary>
        private bool working;
        private bool canWork;

        /* updating device */

        private bool updateMode;
        /// <summary>
        /// Set by updateFirmware. Each overload fills either updateFileBlob or updateFilename,
        /// clears the other, and stores updateComPort.
        /// </summary>
        private bool doUpdate = false;
        private string updateFilename = "";
        private byte[] updateFileBlob = null;
        private string updateComPort = "";
        private int progress;
        /// <summary>
        /// When true, updateFirmware accepts a request whatever _pv is. It is exposed as
        /// InconsistentFirmware.
        /// </summary>
        private bool inconsistentState = false;

        /* keys/wheel/panels */
        private byte wheel = 0;
        /// <summary>
        /// The last key bitmask. updateButtonLight compares one mask bit of it with the new
        /// bitmask. Neither updateKeyLight nor updateButtonLight writes this field; the Keys setter
        /// does.
        /// </summary>
        private byte keys = 0;
        private byte panels = 0;

        /* misc */
        private bool emitTIKR = false;

        /* light control */
        private int okState = 0;
        /// <summary>
        /// nokState is the requested ok/nok light mode: 1, 2 and 3 have their own handling and any
        /// other value gives the default. okState is the mode last applied by updateKeyLight.
        /// initKeyLight turns the inner rings off when okState is 3.
        /// </summary>
        private int nokState = 0;
        /// <summary>
        /// Each light method returns without changes while this is false.
        /// </summary>
        private bool hasLightShow = false;
        /// <summary>
        /// Set by the HasLightShow setter when its value changes. It forces the next updateKeyLight
        /// to redo the wheel, key and ok/nok lights once, even without new input, and that call
        /// then clears it.
        /// </summary>
        private bool resetLight = false;
        /// <summary>
        /// DateTime ticks of the last swap of the blink in mode 2. The constructor sets it to the
        /// time of creation.
        /// </summary>
        private long lastColorChange;
        /// <summary>
        /// Shows which inner ring has the alternate color during blink mode 2: true means the upper
        /// ring, false the lower ring.
        /// </summary>
        private bool okalt = false;
        /// <summary>
        /// Keys whose buttons are lit. A key not in this list never gets its button light changed
        /// by updateButtonLight, and initKeyLight sets its button to No.
        /// </summary>
        private List<KeyMasks> activeKeys;
        /// <summary>
        /// Cache of the brightness last requested for each element. A setter writes a command or
        /// sets a flag only when the new value differs from the stored one.
        /// </summary>
        private Dictionary<DisplayLevelElements, DisplayBrightness> displayLevels;
        /// <summary>
        /// Color cache where 0 is the default color and 1 the alternate. The constructor stores -1,
        /// which never equals 0 or 1, so the first request for each color always takes effect.
        /// </summary>
        private Dictionary<DisplayColorElements, int> displayColors;
        /// <summary>
        /// These flags are set instead of writing a TI command when _id is EE20R. They are grouped
        /// into key levels, ring levels, text and logo levels, ring colors and key color.
        /// </summary>
        private bool keyLevelChanged = false;
        private bool ringLevelChanged = false;
        private bool miscLevelChanged = false;
        private bool ringColorChanged = false;
        private bool keyColorChanged = false;
        /// <summary>
        /// The address given to the constructor. It is sent with each communication log entry from
        /// WriteFile.
        /// </summary>
        private long _portAddress;
        /// <summary>
        /// Constructed on a 1076-byte block from Native.@new. It stays null if that allocation
        /// returns null.
        /// </summary>
        private unsafe Packet* packet = null;
        /// <summary>
        /// Written only through setStandby; false after construction.
        /// </summary>
        private bool standby;
        /// <summary>
        /// Shortcut for getPacket with true as its argument.
        /// </summary>
        unsafe private byte* getPacket()
        {
            return (getPacket(true));
        }

        /// <summary>
        /// Shortcut for writeBuf with true as the third argument; returns that call's result.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe private bool writeBuf(byte* buf, int len)
        {
            return writeBuf(buf, len, true);
        }

        /// <summary>
        /// Reads one byte into c from whichever port is open, trying the serial port first. Returns
        /// false without touching c when neither port is open.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe private bool readChar(byte* c)
        {
            if (!(serialPort == null) && Native.SerialPortIsOpen(serialPort))
            {
                return Native.SerialPortReadChar(serialPort, c);
            }
            else if (!(btPort == null) && btPort.isOpen())
            {
                return (btPort.readChar(c));
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// True if either port is open. updateFirmware refuses to store an update request when this
        /// is false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe private bool isOpen()
        {
            if (serialPort != null && Native.SerialPortIsOpen(serialPort)) return (true);
            if (btPort != null && btPort.isOpen()) return (true);
            return (false);
        }

        /// <summary>
        /// Resets every light to a baseline taken from current state. Text and logo go to Display.
        /// The upper outer ring gets its default color and the other rings color 0. The inner rings
        /// go to High, or off when okState is 3, and the outer rings to High. Buttons are Low if
        /// their key is active, else No. Each step applies the setDisplayLevel and setDisplayColor
        /// rule inline: it acts only when _pv &gt; 4000 or the id is EE20R, and only when the value
        /// differs from the cache.
        /// </summary>
        internal void initKeyLight()
        {
            if (hasLightShow)
            {
                if (_pv > 4000 || _id=="EE20R")
                {
                    if (hasLightShow)
                    {

                        if (!displayLevels.ContainsKey(DisplayLevelElements.DisplayText) || displayLevels[DisplayLevelElements.DisplayText] != DisplayBrightness.Display)
                        {
                            // The cache is written before the command is sent, so calling
                            // initKeyLight again with the same state sends nothing for this
                            // element.
                            displayLevels[DisplayLevelElements.DisplayText] = DisplayBrightness.Display;
                            if (_id != "EE20R")
                            {
                                // For any id other than EE20R this writes TIDT followed by the
                                // numeric value of Display.
                                string cmd = "TI";
                                cmd += "DT";
                                cmd += ((int)DisplayBrightness.Display).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                // For EE20R nothing is written here; the flag records that a text
                                // or logo level changed.
                                miscLevelChanged = true;
                            }
                        }
                    }
                }
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        if (!displayLevels.ContainsKey(DisplayLevelElements.ElnerioLogo) || displayLevels[DisplayLevelElements.ElnerioLogo] != DisplayBrightness.Display)
                        {
                            displayLevels[DisplayLevelElements.ElnerioLogo] = DisplayBrightness.Display;
                            if(_id!="EE20R")
                            {
                                string cmd = "TI";
                                cmd += "LK";
                                cmd += ((int)DisplayBrightness.Display).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                miscLevelChanged = true;
                            }
                        }
                    }
                }
                // The upper outer ring color goes through the shared method. The three other ring
                // colors below are set inline to 0, which sends TICB0, TICL0 and TICU0 when they
                // were not 0 already.
                setDisplayColor(DisplayColorElements.ExternRingUpper, false);
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        if (!displayColors.ContainsKey(DisplayColorElements.ExternRingLower) || displayColors[DisplayColorElements.ExternRingLower] != 0)
                        {
                            displayColors[DisplayColorElements.ExternRingLower] = 0;
                            if(_id!="EE20R")
                            {
                                string cmd = "TI";
                                cmd += "CB";
                                cmd += "0";
                                writeLine(cmd);
                            }
                            else
                            {
                                ringColorChanged = true;
                            }
                        }
                    }
                }
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        if (!displayColors.ContainsKey(DisplayColorElements.InternRingLower) || displayColors[DisplayColorElements.InternRingLower] != 0)
                        {
                            displayColors[DisplayColorElements.InternRingLower] = 0;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "CL";
                                cmd += "0";
                                writeLine(cmd);
                            }
                            else
                            {
                                ringColorChanged = true;
                            }
                        }
                    }
                }
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        if (!displayColors.ContainsKey(DisplayColorElements.InternRingUpper) || displayColors[DisplayColorElements.InternRingUpper] != 0)
                        {
                            displayColors[DisplayColorElements.InternRingUpper] = 0;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "CU";
                                cmd += "0";
                                writeLine(cmd);
                            }
                            else
                            {
                                ringColorChanged = true;
                            }
                        }
                    }
                }
                
                // If okState is 3, both inner rings are switched off, the same as mode 3 in
                // updateKeyLight. Any other state lights them High.
                DisplayBrightness _newbr;
                if (okState == 3)
                {
                    _newbr = DisplayBrightness.No;
                }
                else
                {
                    _newbr = DisplayBrightness.High;
                }
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        if (!displayLevels.ContainsKey(DisplayLevelElements.InternRingLower) || displayLevels[DisplayLevelElements.InternRingLower] != _newbr)
                        {
                            displayLevels[DisplayLevelElements.InternRingLower] = _newbr;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "LL";
                                cmd += ((int)_newbr).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                ringLevelChanged = true;
                            }
                        }
                    }
                }
                // Recomputed with the same rule, so both inner rings receive the same brightness.
                if (okState == 3)
                {
                    _newbr = DisplayBrightness.No;
                }
                else
                {
                    _newbr = DisplayBrightness.High;
                }
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        if (!displayLevels.ContainsKey(DisplayLevelElements.InternRingUpper) || displayLevels[DisplayLevelElements.InternRingUpper] != _newbr)
                        {
                            displayLevels[DisplayLevelElements.InternRingUpper] = _newbr;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "LU";
                                cmd += ((int)_newbr).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                ringLevelChanged = true;
                            }
                        }
                    }
                }
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        if (!displayLevels.ContainsKey(DisplayLevelElements.ExternRingLower) || displayLevels[DisplayLevelElements.ExternRingLower] != DisplayBrightness.High)
                        {
                            displayLevels[DisplayLevelElements.ExternRingLower] = DisplayBrightness.High;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "LB";
                                cmd += ((int)DisplayBrightness.High).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                ringLevelChanged = true;
                            }
                        }
                    }
                }
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        if (!displayLevels.ContainsKey(DisplayLevelElements.ExternRingUpper) || displayLevels[DisplayLevelElements.ExternRingUpper] != DisplayBrightness.High)
                        {
                            displayLevels[DisplayLevelElements.ExternRingUpper] = DisplayBrightness.High;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "LT";
                                cmd += ((int)DisplayBrightness.High).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                ringLevelChanged = true;
                            }
                        }
                    }
                }
                
                // Buttons 1, 3 and 4 go through setDisplayLevel. Buttons 5 to 8 below follow the
                // same rule written inline and send B5 to B8 codes.
                setDisplayLevel(DisplayLevelElements.Button1, ((activeKeys.Contains(KeyMasks.PulseHold) ? DisplayBrightness.Low : DisplayBrightness.No)));
                setDisplayLevel(DisplayLevelElements.Button2, ((inCM) ? DisplayBrightness.Low : DisplayBrightness.No));
                setDisplayLevel(DisplayLevelElements.Button3, ((activeKeys.Contains(KeyMasks.RPM) ? DisplayBrightness.Low : DisplayBrightness.No)));
                setDisplayLevel(DisplayLevelElements.Button4, ((activeKeys.Contains(KeyMasks.Time) ? DisplayBrightness.Low : DisplayBrightness.No)));
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        DisplayBrightness newV;
                        // Button5 follows inCM, like Button2 above, and not an entry in
                        // activeKeys.
                        newV = ((inCM) ? DisplayBrightness.Low : DisplayBrightness.No);
                        if (!displayLevels.ContainsKey(DisplayLevelElements.Button5) || displayLevels[DisplayLevelElements.Button5] != newV)
                        {
                            displayLevels[DisplayLevelElements.Button5] = newV;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "B5";
                                cmd += ((int)newV).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                keyLevelChanged = true;
                            }
                        }
                    }
                }
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        DisplayBrightness newV;
                        newV = ((activeKeys.Contains(KeyMasks.Minus)) ? DisplayBrightness.Low : DisplayBrightness.No);
                        if (!displayLevels.ContainsKey(DisplayLevelElements.Button6) || displayLevels[DisplayLevelElements.Button6] != newV)
                        {
                            displayLevels[DisplayLevelElements.Button6] = newV;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "B6";
                                cmd += ((int)newV).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                keyLevelChanged = true;
                            }
                        }
                    }
                }
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        DisplayBrightness newV;
                        newV = ((activeKeys.Contains(KeyMasks.OK)) ? DisplayBrightness.Low : DisplayBrightness.No);
                        if (!displayLevels.ContainsKey(DisplayLevelElements.Button7) || displayLevels[DisplayLevelElements.Button7] != newV)
                        {
                            displayLevels[DisplayLevelElements.Button7] = newV;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "B7";
                                cmd += ((int)newV).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                keyLevelChanged = true;
                            }
                        }
                    }
                }
                if (_pv > 4000 || _id == "EE20R")
                {
                    if (hasLightShow)
                    {

                        DisplayBrightness newV;
                        newV = ((activeKeys.Contains(KeyMasks.Plus)) ? DisplayBrightness.Low : DisplayBrightness.No);
                        if (!displayLevels.ContainsKey(DisplayLevelElements.Button8) || displayLevels[DisplayLevelElements.Button8] != newV)
                        {
                            displayLevels[DisplayLevelElements.Button8] = newV;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "B8";
                                cmd += ((int)newV).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                keyLevelChanged = true;
                            }
                        }
                    }

                }
                // Called whenever hasLightShow is on, even if no cached value changed.
                updateDisplay();
            }


        }

        /// <summary>
        /// Brings the lights in line with a new wheel position and key bitmask. The outer ring
        /// colors follow the wheel when its direction key is active, button brightness follows key
        /// bits, and the inner rings show the ok/nok mode in nokState. The wheel and key parts run
        /// only when their input differs or resetLight is set. The ok/nok part also runs on every
        /// call in blink mode 2. updateDisplay is called only when at least one part ran.
        /// </summary>
        internal void updateKeyLight(byte nwheel, byte nkeys)
        {
            if (hasLightShow)
            {
                bool needsUpdate = false;
                // nwheel and nkeys are compared with the stored wheel and keys but are not stored
                // here, so the same difference is seen again until the setters change those
                // fields.
                if (nwheel != wheel || resetLight)
                {
                    // With WheelUp active, positions 15, 16 and 1 give the upper ring its
                    // alternate color and the lower ring color 0. With WheelRight active,
                    // positions 3 to 5 make both rings alternate. With WheelDown active, positions
                    // 6 to 8 make only the lower ring alternate. With WheelLeft active, positions
                    // 10 to 12 make both alternate.
                    if (activeKeys.Contains(KeyMasks.WheelUp) && (nwheel == 15 || nwheel == 16 || nwheel == 1))
                    {
                        setDisplayColor(DisplayColorElements.ExternRingUpper, true);
                        if ((_pv > 4000 || _id == "EE20R") && hasLightShow && (!displayColors.ContainsKey(DisplayColorElements.ExternRingLower) || displayColors[DisplayColorElements.ExternRingLower] != 0))
                        {
                            displayColors[DisplayColorElements.ExternRingLower] = 0;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "CB";
                                cmd += "0";
                                writeLine(cmd);
                            }
                            else
                            {
                                ringColorChanged = true;
                            }
                        }
                    }
                    else if (activeKeys.Contains(KeyMasks.WheelRight) && (nwheel == 3 || nwheel == 4 || nwheel == 5))
                    {
                        setDisplayColor(DisplayColorElements.ExternRingUpper, true);

                        if ((_pv > 4000 || _id == "EE20R") && hasLightShow && (!displayColors.ContainsKey(DisplayColorElements.ExternRingLower) || displayColors[DisplayColorElements.ExternRingLower] != 1))
                        {
                            displayColors[DisplayColorElements.ExternRingLower] = 1;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "CB";
                                cmd += "1";
                                writeLine(cmd);
                            }
                            else
                            {
                                ringColorChanged = true;
                            }
                        }                       
                    }
                    else if (activeKeys.Contains(KeyMasks.WheelDown) && (nwheel == 6 || nwheel == 7 || nwheel == 8))
                    {
                        setDisplayColor(DisplayColorElements.ExternRingUpper, false);
                        setDisplayColor(DisplayColorElements.ExternRingLower, true);
                    }
                    else if (activeKeys.Contains(KeyMasks.WheelLeft) && (nwheel == 10 || nwheel == 11 || nwheel == 12))
                    {
                        setDisplayColor(DisplayColorElements.ExternRingUpper, true);
                        setDisplayColor(DisplayColorElements.ExternRingLower, true);
                    }
                    else
                    {
                        // Any other position, or a direction whose key is not active, returns both
                        // rings to color 0. For example, nwheel 9 always lands here.
                        setDisplayColor(DisplayColorElements.ExternRingUpper, false);
                        setDisplayColor(DisplayColorElements.ExternRingLower, false);
                    }
                    // Set even when the cache left every color unchanged, so updateDisplay still
                    // runs.
                    needsUpdate = true;
                }
                if (nkeys != keys || resetLight)
                {


                    // Button2 and Button5 are not driven by key bits; initKeyLight sets them from
                    // inCM.
                    updateButtonLight(KeyMasks.PulseHold, nkeys, DisplayLevelElements.Button1);
                    updateButtonLight(KeyMasks.RPM, nkeys, DisplayLevelElements.Button3);
                    updateButtonLight(KeyMasks.Time, nkeys, DisplayLevelElements.Button4);
                    updateButtonLight(KeyMasks.Minus, nkeys, DisplayLevelElements.Button6);
                    updateButtonLight(KeyMasks.OK, nkeys, DisplayLevelElements.Button7);
                    updateButtonLight(KeyMasks.Plus, nkeys, DisplayLevelElements.Button8);



                    needsUpdate = true;
                }
                // blinky is the requested mode. okState still holds the mode applied last time, so
                // a change can be detected here before okState is overwritten below.
                int blinky = nokState;
                if (blinky != okState || blinky == 2 || resetLight)
                {
                    /* independent from keys also ok/nok blinky */
                    bool okalt2 = okalt;
                    bool secondN = false;
                    bool secondO = false;
                    DisplayBrightness okbr=DisplayBrightness.High, nokbr=DisplayBrightness.High;
                    // Mode 1: both inner rings take the alternate color at High brightness.
                    if (blinky == 1)
                    {
                        secondO = true;
                        secondN = true;
                    }
                    else if (blinky == 2)
                    {
                        // 5,000,000 ticks of 100 ns each is half a second. In mode 2 the alternate
                        // color moves between the two rings at most once per call, and no sooner
                        // than 0.5 s after the last move.
                        if ((DateTime.Now.Ticks - lastColorChange) > (0.5 * 1000 * 10000))
                        {
                            okalt2 = (okalt2 == true) ? false : true;
                            lastColorChange = DateTime.Now.Ticks;
                        }
                        // okalt2 true puts the alternate color on the upper inner ring; false puts
                        // it on the lower ring.
                        if (okalt2 == true)
                        {
                            secondO = true;
                        }
                        else
                        {
                            secondN = true;
                        }
                    }
                    else if (blinky == 3)
                    {
                        // Mode 3 turns both inner rings off. Their colors go back to the default
                        // because secondN and secondO stay false. Mode 0 and any unlisted mode
                        // give both rings the default color at High.
                        okbr = DisplayBrightness.No;
                        nokbr = DisplayBrightness.No;
                    }

                    // In mode 2 the rings are rewritten only when okalt2 has just toggled, so
                    // calls between toggles send nothing and do not set needsUpdate. Every other
                    // mode is applied whenever the outer condition let it through.
                    if (nokState != 2 || okalt2 != okalt)
                    {
                        if ((_pv > 4000 || _id == "EE20R") && hasLightShow && (!displayColors.ContainsKey(DisplayColorElements.InternRingLower) || displayColors[DisplayColorElements.InternRingLower] != ((secondN == true) ? 1 : 0)))
                        {
                            displayColors[DisplayColorElements.InternRingLower] = ((secondN == true) ? 1 : 0);
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "CL";
                                cmd += ((secondN == true) ? "1" : "0");
                                writeLine(cmd);
                            }
                            else
                            {
                                ringColorChanged = true;
                            }
                        }
                        if ((_pv > 4000 || _id == "EE20R") && hasLightShow && (!displayColors.ContainsKey(DisplayColorElements.InternRingUpper) || displayColors[DisplayColorElements.InternRingUpper] != ((secondO == true) ? 1 : 0)))
                        {
                            displayColors[DisplayColorElements.InternRingUpper] = ((secondO == true) ? 1 : 0);
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "CU";
                                cmd += ((secondO == true) ? "1" : "0");
                                writeLine(cmd);
                            }
                            else
                            {
                                ringColorChanged = true;
                            }
                        }
                        
                        if ((_pv > 4000 || _id == "EE20R") && hasLightShow && (!displayLevels.ContainsKey(DisplayLevelElements.InternRingLower) || displayLevels[DisplayLevelElements.InternRingLower] != nokbr))
                        {
                            displayLevels[DisplayLevelElements.InternRingLower] = nokbr;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "LL";
                                cmd += ((int)nokbr).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                ringLevelChanged = true;
                            }
                        }
                        
                        if ((_pv > 4000 || _id == "EE20R") && hasLightShow && (!displayLevels.ContainsKey(DisplayLevelElements.InternRingUpper) || displayLevels[DisplayLevelElements.InternRingUpper] != okbr))
                        {
                            displayLevels[DisplayLevelElements.InternRingUpper] = okbr;
                            if (_id != "EE20R")
                            {
                                string cmd = "TI";
                                cmd += "LU";
                                cmd += ((int)okbr).ToString();
                                writeLine(cmd);
                            }
                            else
                            {
                                ringLevelChanged = true;
                            }
                        }
                        needsUpdate = true;
                    }
                    // Stored even when the inner block was skipped; okalt is then unchanged
                    // because okalt2 did not toggle.
                    okalt = okalt2;
                }
                // Records the applied mode so the next call sees no change unless nokState moves
                // or the mode is 2.
                okState = nokState;

                // A reset covers only this one call; the next call compares inputs normally again.
                resetLight = false;


                if (needsUpdate)
                {
                    updateDisplay();
                }
            }
        }

        /// <summary>
        /// Sets one button's brightness when the key's bit in nkeys differs from the same bit in
        /// the stored keys and the key is active. A bit that is now clear gives Low; a bit that is
        /// now set gives High. For example, if keys has bit m set and nkeys does not, change is 0,
        /// which differs, so the button goes Low.
        /// </summary>
        internal void updateButtonLight(KeyMasks key, byte nkeys, DisplayLevelElements element)
        {
            if (hasLightShow)
            {
                int change;
                change = nkeys & (int)key;
                if ((keys & (int)key) != change && activeKeys.Contains(key))
                {
                    setDisplayLevel(element, ((change == 0) ? DisplayBrightness.Low : DisplayBrightness.High));
                }
            }
        }

        /// <summary>
        /// Throws unless Common.Initialized is set. It then allocates the native touch buffer and
        /// packet, and fills the light caches with NotSet and -1 so that first requests differ from
        /// the cache. It resets counters and flags, captures the caller's synchronization context,
        /// and finally starts workerExec as a long-running task.
        /// </summary>
        unsafe public ZalvevexDevice2(long address, [MarshalAs(UnmanagedType.U1)] bool updateMode)
        {
            if (!GARVATRO.Device.Common.Initialized)
            {
                throw new Exception("NOT INITIALIZED!");
            }
            // Two bytes, the amount TIKP prints as hex.
            this._touchState = (byte*)Native.AllocBytes(2u);
            this.emitTIKR = false;
            this.inputQueue = new System.Collections.Generic.Queue<string>();
            this.outputQueue = new System.Collections.Generic.Queue<string>();
            packet = null;
            // The packet buffer is 1076 bytes. If ConstructPacket throws, constructed stays false
            // and the raw allocation is freed in finally.
            Packet* rawPacket = (Packet*)Native.@new(1076u);
            bool constructed = false;
            try
            {
                // If the allocation returned null, packet is left null and ConstructPacket is not
                // called.
                if (rawPacket != null)
                {
                    packet = Native.ConstructPacket(rawPacket);
                }
                else packet = null;
                constructed = true;
            }
            finally
            {
                if (!constructed) Native.delete(rawPacket);
            }
            this.activeKeys = new System.Collections.Generic.List<KeyMasks>();
            this.displayLevels = new Dictionary<DisplayLevelElements, DisplayBrightness>();
            this.displayLevels[DisplayLevelElements.Button1] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.Button2] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.Button3] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.Button4] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.Button5] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.Button6] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.Button7] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.Button8] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.DisplayText] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.ExternRingLower] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.ExternRingUpper] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.InternRingLower] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.InternRingUpper] = DisplayBrightness.NotSet;
            this.displayLevels[DisplayLevelElements.ElnerioLogo] = DisplayBrightness.NotSet;
            this.displayColors = new Dictionary<DisplayColorElements, int>();
            this.displayColors[DisplayColorElements.ColorKey1] = -1;
            this.displayColors[DisplayColorElements.ExternRingLower] = -1;
            this.displayColors[DisplayColorElements.ExternRingUpper] = -1;
            this.displayColors[DisplayColorElements.InternRingLower] = -1;
            this.displayColors[DisplayColorElements.InternRingUpper] = -1;

            // Stored as given. The update fields below start empty and doUpdate false, so no
            // update is pending after construction.
            this.updateMode = updateMode;
            this.doUpdate = false;
            this.updateFilename = "";
            this.updateFileBlob = null;
            this.updateComPort = "";
            this.inconsistentState = false;

            this.btPort = null;
            this.serialPort = null;

            this.inGARVATROMode = false;

            this.authenticated = false;
            this.initDone = false;
            this.errorOpening = false;

            this.hasLightShow = false;
            this.okState = 0;
            this.okalt = false;
            // Starting the blink timer here means the first swap in mode 2 comes at least half a
            // second after construction.
            this.lastColorChange = DateTime.Now.Ticks;
            // Power starts at 25, the same value RS restores.
            this._power = 25;
            this._currentpower = 25;
            this._portAddress = address;

            this._displayPulse = 0;
            this._displayPower = 0;

            this.working = false;
            this.canWork = true;
            this.standby = false;
            this.nextConnectionIndex = 0;
            // Read here, on the calling thread, because the worker thread started below would
            // usually see a different context or none.
            this.context = System.Threading.SynchronizationContext.Current;

            // Started after every field is set, so workerExec never runs against fields that are
            // not yet set.
            worker = System.Threading.Tasks.Task.Factory.StartNew(new Action(workerExec), System.Threading.Tasks.TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Clears canWork, then sleeps in 100 ms steps until working is false, and only afterwards
        /// calls disposeUnmanaged. The call blocks for as long as working stays true.
        /// </summary>
        private void disposeManaged()
        {
            canWork = false;
            if (working) {
                do
                {
                    System.Threading.Thread.Sleep(100);
                } while (working);
            } //while
            System.GC.SuppressFinalize(this);
            disposeUnmanaged();
        }

        public void setStandby([MarshalAs(UnmanagedType.U1)] bool on)
        {
            this.standby = on;
        }

        /// <summary>
        /// Returns the oldest queued reply, or an empty string when none is waiting. WriteFile can
        /// also queue an empty reply when the device is not authenticated, so an empty result has
        /// two possible causes.
        /// </summary>
        public unsafe string ReadFile()
        {
            string line = "";
            if (this.outputQueue.Count > 0)
            {
                line = this.outputQueue.Dequeue();
            }
            return (line);
        }

        /// <summary>
        /// Answers one text command by queuing one reply for ReadFile. In GARVATRO mode it instead
        /// queues the raw string on inputQueue and produces no reply. The default reply is ERROR
        /// when authenticated and an empty string otherwise. Commands are matched
        /// case-insensitively on their first two, three or four characters. Replies end in CR LF.
        /// </summary>
        public unsafe void WriteFile(string str)
        {
            if (this.inGARVATROMode)
            {
                this.inputQueue.Enqueue(str);
                return;
            }
            string line = "";
            if (this.authenticated)
            {
                line = "ERROR\r\n";
            }
            string what = "";
            // A bare two-character string such as CM fails this test and keeps the default reply,
            // as does any command sent before initDone.
            if (str.Length > 2 && this.authenticated && this.initDone)
            {
                line = "";
                string what3 = "";
                string what4 = "";
                what = str.Substring(0, 2).ToUpper();
                if (str.Length > 3)
                {
                    // what3 and what4 stay empty for strings that are too short. So a string of
                    // exactly three characters never matches ES1, and one of exactly four never
                    // matches TIKP.
                    what3 = str.Substring(0, 3).ToUpper();
                }
                if (str.Length > 4)
                {
                    what4 = str.Substring(0, 4).ToUpper();
                }
                // For the EE20R id the stored identity is reported; any other id gets a fixed
                // identity string. KI and CA below follow the same split.
                if (what == "ID")
                {
                    if (this._id == "EE20R")
                    {
                        line = this._id + "\r\n";
                    }
                    else
                    {
                        line = "EA1S\r\n";
                    }

                }
                else if (what == "KI")
                {
                    if (this._id == "EE20R")
                    {
                        line = this._id + "\t" + this._ki + "\r\n";
                    }
                    else
                    {
                        line = "EA1S\tRACER S\r\n";
                    }

                }
                else if (what == "CA")
                {
                    if (this._id == "EE20R")
                    {
                        line = this._ca + "\r\n";
                    }
                    else
                    {
                        line = "07988-700-1001\r\n";
                    }

                }
                else if (what == "VE")
                {
                    // Sends the high and low byte of _pv, each as at least two decimal digits. For
                    // example, 4376 is 17 * 256 + 24, giving 1724. A byte above 99 prints as three
                    // digits.
                    line = (this._pv >> 8).ToString("D2") + (this._pv & 255).ToString("D2") + "\r\n";
                }
                else if (what == "SN")
                {
                    // The serial number is reported only for the EE20R id; any other id gets
                    // ERROR.
                    if (this._id == "EE20R")
                    {
                        line = this._sn.ToString() + "\r\n";
                    }
                    else
                    {
                        line = "ERROR\r\n";
                    }
                }
                else if (what == "RS")
                {
                    // RS clears the session. Totals and rates go to 0, power returns to 25, brake
                    // level to 1, both offsets to -1, and CM mode ends.
                    this.inCM = false;
                    this._power = 25;
                    this._distance = 0;
                    this._timeInSeconds = 0;
                    this._energy = 0;
                    this._strokes = 0;
                    this._lStrokes = 0;
                    this._maxPower = 0;
                    this._avPower = 0;
                    this._spm = 0;
                    this._strokeLength = 0;
                    this._brakeLevel = 1;
                    this._speed = 0;
                    this._distanceOffset = -1;
                    this._strokesOffset = -1;
                    line = "ACK\r\n";
                }
                else if (what == "CM")
                {
                    this.inCM = true;
                    line = "ACK\r\n";
                }
                else if (what == "ST")
                {
                    int minutes, seconds;
                    // Time example: 125.4 s rounds to 125, minutes = 125 / 60 = 2, and seconds =
                    // 125 - 120 = 5, giving 02:05.
                    seconds = (int)Math.Round(this._timeInSeconds);
                    minutes = seconds / 60;
                    seconds = seconds - minutes * 60;
                    string time = minutes.ToString("D2") + ":" + seconds.ToString("D2");
                    // Tab-separated fields: pulse, rpm, speed times 10, distance / 100, power
                    // padded to three digits (25 becomes 025), energy / 1000, mm:ss time and
                    // rounded current power.
                    line = String.Format("{0}\t{1}\t{2:F0}\t{3:F0}\t{4:D3}\t{5:F0}\t{6}\t{7}\r\n", this._pulse, this._rpm, Math.Round(this._speed * 10), Math.Round(this._distance / 100), this._power, Math.Round(this._energy / 1000), time, Math.Round(this._currentpower));
                }
                else if (what3 == "ES1")
                {
                    int minutes, seconds;
                    seconds = (int)Math.Round(this._timeInSeconds);
                    minutes = seconds / 60;
                    seconds = seconds - minutes * 60;
                    String time = minutes.ToString("D2") + ":" + seconds.ToString("D2");
                    // Three zero fields come first, then _pwm, because format index 8 is placed
                    // fourth. The ST fields follow in their usual order.
                    line = String.Format("0\t0\t0\t{8}\t{0}\t{1}\t{2:F0}\t{3:F0}\t{4:D3}\t{5:F0}\t{6}\t{7}\r\n", this._pulse, this._rpm, Math.Round(this._speed * 10), Math.Round(this._distance / 100), this._power, Math.Round(this._energy / 1000), time, Math.Round(this._currentpower), this._pwm);
                }
                else if (what3 == "ES3")
                {
                    int minutes, seconds;
                    seconds = (int)Math.Round(this._timeInSeconds);
                    minutes = seconds / 60;
                    seconds = seconds - minutes * 60;
                    String time = minutes.ToString("D2") + ":" + seconds.ToString("D2");
                    // ES3 reports stroke values instead: pulse, _strokes, _spm, distance / 100,
                    // brake level, average and maximum power, energy / 1000 and time.
                    line = String.Format("{0}\t{1}\t{2}\t{3:F0}\t{4}\t{5}\t{6}\t{7:F0}\t{8}\r\n", this._pulse, this._strokes, this._spm, Math.Round(this._distance / 100), this._brakeLevel, this._avPower, this._maxPower, Math.Round(this._energy / 1000), time);
                }
                else if (what == "PW")
                {
                    // PW changes power only in CM mode, and only when the text after the first two
                    // characters parses as an integer. Int32.TryParse accepts surrounding white
                    // space, so a trailing CR LF is fine. For EE20R it also sets the brake level
                    // to power / 25. The reply is always an ST-style status line, even when
                    // nothing changed.
                    if (this._id != "EE20R")
                    {
                        if (this.inCM)
                        {
                            string data = str.Substring(2);
                            int power = 0;
                            if (Int32.TryParse(data, out power))
                            {
                                this._power = power;
                            }
                        }
                    }
                    else
                    {
                        if (this.inCM)
                        {
                            string data = str.Substring(2);
                            int power = 0;
                            if (Int32.TryParse(data, out power))
                            {
                                this._brakeLevel = power / 25;
                                this._power = power;
                            }
                        }
                    }
                    int minutes, seconds;
                    seconds = (int)Math.Round(this._timeInSeconds);
                    minutes = seconds / 60;
                    seconds = seconds - minutes * 60;
                    string time = minutes.ToString("D2") + ":" + seconds.ToString("D2");
                    line = String.Format("{0}\t{1}\t{2:F0}\t{3:F0}\t{4:D3}\t{5:F0}\t{6}\t{7}\r\n", this._pulse, this._rpm, Math.Round(this._speed * 10), Math.Round(this._distance / 100), this._power, Math.Round(this._energy / 1000), time, Math.Round(this._currentpower));
                }
                else if (what == "BR")
                {
                    // BR is acknowledged without changing anything.
                    line = "ACK\r\n";
                }
                else if (what4 == "TIKP")
                {
                    // Passes the two touch-state bytes to toHex and appends CR LF.
                    line = GARVATRO.Device.Common.toHex(this._touchState, 2, false) + "\r\n";
                }
                else
                {
                    line = "ERROR\r\n";
                }
            }
            // A reply made of an empty value, such as an empty _ca for CA with the EE20R id, would
            // be only CR LF; it is replaced with ERROR.
            if (line == "\r\n")
            {
                line = "ERROR\r\n";
            }
            // Replies are logged together with their command prefix, minus the final two
            // characters. Empty replies are skipped, as is any command whose prefix is TI, so TIKP
            // is never logged. An unparsed command is logged with an empty prefix.
            if (line.Length > 2)
            {
                if (what != "TI")
                {
                    DeviceFactory.Instance.emitCommunicationLog("", this._portAddress, true, what + " > " + line.Substring(0, line.Length - 2));
                }
            }
            this.outputQueue.Enqueue(line);
        }

        /// <summary>
        /// Stores an update request from an in-memory image. It needs a non-null image, an open
        /// port, and _pv of at least 4376 unless the firmware is flagged inconsistent. True means
        /// the request was stored and doUpdate set, not that the update has run.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool updateFirmware(byte[] firmwareFile, string comPort)
        {
            if (firmwareFile != null && isOpen())
            {
                if (this._pv >= 4376 || inconsistentState)
                {
                    this.updateFileBlob = firmwareFile;
                    this.updateFilename = "";
                    this.updateComPort = comPort;
                    this.doUpdate = true;
                    return (true);
                }
            }
            return (false);
        }

        /// <summary>
        /// Same as the overload above but takes a file name, which this method does not check.
        /// updateFileBlob is cleared so only the name is used.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool updateFirmware(string firmwareFile, string comPort)
        {
            if (isOpen())
            {
                if (this._pv >= 4376 || inconsistentState)
                {
                    this.updateFileBlob = null;
                    this.updateFilename = firmwareFile;
                    this.updateComPort = comPort;
                    this.doUpdate = true;
                    return (true);
                }
            }
            return (false);
        }

        /// <summary>
        /// Does nothing unless _pv &gt; 4000 or the id is EE20R, and hasLightShow is on. Even then
        /// it acts only when the brightness differs from the cache. It records the new value, then
        /// either writes TI plus a two-letter element code plus the numeric brightness, or, for
        /// EE20R, sets the matching key, ring or misc flag. For example, Button3 sends TIB3
        /// followed by the brightness number.
        /// </summary>
        public void setDisplayLevel(DisplayLevelElements element, DisplayBrightness brightness)
        {
            if (_pv > 4000 || _id == "EE20R")
            {

                if (hasLightShow)
                {

                    if (!displayLevels.ContainsKey(element) || displayLevels[element] != brightness)
                    {
                        displayLevels[element] = brightness;
                        if (_id != "EE20R")
                        {
                            string cmd = "TI";
                            switch (element)
                            {
                                case DisplayLevelElements.Button1:
                                    cmd += "B1";
                                    break;
                                case DisplayLevelElements.Button2:
                                    cmd += "B2";
                                    break;
                                case DisplayLevelElements.Button3:
                                    cmd += "B3";
                                    break;
                                case DisplayLevelElements.Button4:
                                    cmd += "B4";
                                    break;
                                case DisplayLevelElements.Button5:
                                    cmd += "B5";
                                    break;
                                case DisplayLevelElements.Button6:
                                    cmd += "B6";
                                    break;
                                case DisplayLevelElements.Button7:
                                    cmd += "B7";
                                    break;
                                case DisplayLevelElements.Button8:
                                    cmd += "B8";
                                    break;
                                case DisplayLevelElements.ElnerioLogo:
                                    cmd += "LK";
                                    break;
                                case DisplayLevelElements.DisplayText:
                                    cmd += "DT";
                                    break;
                                case DisplayLevelElements.ExternRingUpper:
                                    cmd += "LT";
                                    break;
                                case DisplayLevelElements.ExternRingLower:
                                    cmd += "LB";
                                    break;
                                case DisplayLevelElements.InternRingUpper:
                                    cmd += "LU";
                                    break;
                                case DisplayLevelElements.InternRingLower:
                                    cmd += "LL";
                                    break;
                            }
                            cmd += ((int)brightness).ToString();
                            writeLine(cmd);
                        }
                        else
                        {
                            switch (element)
                            {
                                case DisplayLevelElements.Button1:
                                    keyLevelChanged = true;
                                    break;
                                case DisplayLevelElements.Button2:
                                    keyLevelChanged = true;
                                    break;
                                case DisplayLevelElements.Button3:
                                    keyLevelChanged = true;
                                    break;
                                case DisplayLevelElements.Button4:
                                    keyLevelChanged = true;
                                    break;
                                case DisplayLevelElements.Button5:
                                    keyLevelChanged = true;
                                    break;
                                case DisplayLevelElements.Button6:
                                    keyLevelChanged = true;
                                    break;
                                case DisplayLevelElements.Button7:
                                    keyLevelChanged = true;
                                    break;
                                case DisplayLevelElements.Button8:
                                    keyLevelChanged = true;
                                    break;
                                case DisplayLevelElements.ElnerioLogo:
                                    miscLevelChanged = true;
                                    break;
                                case DisplayLevelElements.DisplayText:
                                    miscLevelChanged = true;
                                    break;
                                case DisplayLevelElements.ExternRingUpper:
                                    ringLevelChanged = true;
                                    break;
                                case DisplayLevelElements.ExternRingLower:
                                    ringLevelChanged = true;
                                    break;
                                case DisplayLevelElements.InternRingUpper:
                                    ringLevelChanged = true;
                                    break;
                                case DisplayLevelElements.InternRingLower:
                                    ringLevelChanged = true;
                                    break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same gating and caching as setDisplayLevel, but for colors, storing 1 for the alternate
        /// color and 0 otherwise. For example, ExternRingLower with alternateColor true sends TICB1
        /// on the first call and nothing on repeated calls. For EE20R, ColorKey1 sets
        /// keyColorChanged and each ring sets ringColorChanged.
        /// </summary>
        public void setDisplayColor(DisplayColorElements element, [MarshalAs(UnmanagedType.U1)] bool alternateColor)
        {
            if (_pv > 4000 || _id == "EE20R")
            {


                if (hasLightShow)
                {


                    if (!displayColors.ContainsKey(element) || displayColors[element] != ((alternateColor == true) ? 1 : 0))
                    {
                        displayColors[element] = ((alternateColor == true) ? 1 : 0);
                        if (_id != "EE20R")
                        {
                            string cmd = "TI";
                            switch (element)
                            {
                                case DisplayColorElements.ColorKey1:
                                    cmd += "C1";
                                    break;
                                case DisplayColorElements.ExternRingUpper:
                                    cmd += "CT";
                                    break;
                                case DisplayColorElements.ExternRingLower:
                                    cmd += "CB";
                                    break;
                                case DisplayColorElements.InternRingUpper:
                                    cmd += "CU";
                                    break;
                                case DisplayColorElements.InternRingLower:
                                    cmd += "CL";
                                    break;
                            }
                            cmd += ((alternateColor == true) ? "1" : "0");
                            writeLine(cmd);
                        }
                        else
                        {
                            switch (element)
                            {
                                case DisplayColorElements.ColorKey1:
                                    keyColorChanged = true;
                                    break;
                                case DisplayColorElements.ExternRingUpper:
                                    ringColorChanged = true;
                                    break;
                                case DisplayColorElements.ExternRingLower:
                                    ringColorChanged = true;
                                    break;
                                case DisplayColorElements.InternRingUpper:
                                    ringColorChanged = true;
                                    break;
                                case DisplayColorElements.InternRingLower:
                                    ringColorChanged = true;
                                    break;
                            }
                        }
                    }
                }
            }

        }
        public bool Authenticated
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (authenticated);
            }
        }

        public bool ErrorOnOpening
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (this.errorOpening);
            }
        }

        public bool InconsistentFirmware
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (this.inconsistentState);
            }
        }

        public bool InitDone
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (this.initDone);
            }
        }

        public bool InGARVATROMode
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (this.inGARVATROMode);
            }
        }

        /// <summary>
        /// Empty string when no Bluetooth port is set, including while a serial port is in use.
        /// </summary>
        public string BTDeviceName
        {
            get
            {
                if (this.btPort != null)
                {
                    return (this.btPort.DeviceName);
                }
                else
                {
                    return ("");
                }
            }
        }

        /// <summary>
        /// Each event's add and remove accessors only change the matching delegate field declared
        /// at the top of the class.
        /// </summary>
        public event System.EventHandler DataEvent
        {
            add
            {
                dataEvent += value;
            }
            remove
            {
                dataEvent -= value;
            }
        }

        public event System.EventHandler AuthenticationEvent
        {
            add
            {
                authenticationEvent += value;
            }
            remove
            {
                authenticationEvent -= value;
            }
        }

        public event System.EventHandler InitDoneEvent
        {
            add
            {
                initDoneEvent += value;
            }
            remove
            {
                initDoneEvent -= value;
            }
        }

        public event WheelEvent OnWheel
        {
            add
            {
                this.wheelEvent += value;
            }
            remove
            {
                this.wheelEvent -= value;
            }
        }

        public event KeysEvent OnKeys
        {
            add
            {
                this.keysEvent += value;
            }
            remove
            {
                this.keysEvent -= value;
            }
        }

        public event UpdateProgressEvent ProgressEvent
        {
            add
            {
                this.progressEvent += value;
            }
            remove
            {
                this.progressEvent -= value;
            }
        }

        public event ByteReadEvent OnByteRead
        {
            add
            {
                this.onByteRead += value;
            }
            remove
            {
                this.onByteRead -= value;
            }
        }




        public event UpdateDoneEvent OnUpdateDone
        {
            add
            {
                this.updateDoneEvent += value;
            }
            remove
            {
                this.updateDoneEvent -= value;
            }
        }

        /// <summary>
        /// Setting a new value sets resetLight, so the next updateKeyLight redraws all its parts.
        /// Setting the same value again does nothing.
        /// </summary>
        public bool HasLightShow
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (hasLightShow);
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                if (hasLightShow != value)
                {
                    hasLightShow = value;
                    resetLight = true;
                }
            }
        }
        /// <summary>
        /// initKeyLight runs only when the list actually changes, so adding a key that is already
        /// present sends nothing.
        /// </summary>
        public void addActiveKey(KeyMasks key)
        {
            if (!activeKeys.Contains(key))
            {
                activeKeys.Add(key);
                initKeyLight();
            }
        }
        /// <summary>
        /// As with addActiveKey, removing a key that is not in the list is ignored without calling
        /// initKeyLight.
        /// </summary>
        public void removeActiveKey(KeyMasks key)
        {
            if (activeKeys.Contains(key))
            {
                activeKeys.Remove(key);
                initKeyLight();
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool isKeyActive(KeyMasks key)
        {
            return activeKeys.Contains(key);
        }
        /// <summary>
        /// The stored bitmask that updateButtonLight compares new key bits with. Setting it changes
        /// no light by itself.
        /// </summary>
        public byte Keys
        {
            get
            {
                return this.keys;
            }
            set
            {
                this.keys = value;
            }

        }

        public byte Wheel
        {
            get
            {
                return this.wheel;
            }
            set
            {
                this.wheel = value;
            }

        }

        public byte Panels
        {
            get
            {
                return this.panels;
            }
            set
            {
                this.panels = value;
            }

        }

        /// <summary>
        /// With false, only unmanaged resources are released. With true, disposeManaged first waits
        /// for the worker and then releases them as well.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool b)
        {
            if (b == false)
            {
                disposeUnmanaged();
            }
            else
            {
                disposeManaged();
            }
        }
        /// <summary>
        /// Always takes the managed path, so it can block while the worker's working flag stays
        /// set.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
