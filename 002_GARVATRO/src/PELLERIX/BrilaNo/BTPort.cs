/*
 * Wraps one classic Bluetooth connection to the serial-port service of a fixed address using
 * InTheHand's BluetoothClient, and offers byte and ASCII reads and writes over the connection's
 * NetworkStream. The constructor only prepares the client. A connection is made either by open,
 * which blocks, or by beginOpen, where pending stays true until ConnectCallback finishes and sets
 * stream. Reads and writes report failure by returning false, and the writes record the exception
 * text in LastExceptionMessage. Dispose closes and disposes the client.
 */
using System;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.Net.Sockets;

namespace PELLERIX.BrilaNo
{
    internal class BTPort : IDisposable
    {
        private BluetoothAddress deviceAddress;
        private BluetoothClient client;
        private BluetoothDeviceInfo device;
        private NetworkStream stream;
        /// <summary>
        /// volatile because ConnectCallback clears it on a callback thread while callers poll
        /// isPending.
        /// </summary>
        private volatile bool pending;
        /// <summary>
        /// Text of the most recent recorded exception; empty until one occurs and never cleared
        /// afterwards.
        /// </summary>
        private string lastExceptionMessage;

        /// <summary>
        /// Errors are kept and traced instead of thrown; if a step fails, later fields stay unset,
        /// and a null client makes isOpen return false and open do nothing.
        /// </summary>
        public BTPort(BluetoothAddress btAddr)
        {
            lastExceptionMessage = "";
            stream = null;
            try
            {
                client = new BluetoothClient();
                device = new BluetoothDeviceInfo(btAddr);
                deviceAddress = btAddr;
            }
            catch (Exception ex)
            {
                lastExceptionMessage = ex.Message;
                System.Diagnostics.Trace.WriteLine("BTPort::BTPort: " + ex.Message);
            }
        }

        /// <summary>
        /// Suppresses finalization and releases the client, the same work Dispose(true) does.
        /// </summary>
        private void Destroy()
        {
            System.GC.SuppressFinalize(this);
            ReleaseClient();
        }

        /// <summary>
        /// Closes the client only when it is connected, then disposes it.
        /// </summary>
        private void ReleaseClient()
        {
            if (client != null)
            {
                if (client.Connected)
                    client.Close();
                ((IDisposable)client).Dispose();
            }
        }

        /// <summary>
        /// Non-blocking read of one byte into *c: it reads only when DataAvailable says a byte is
        /// waiting, and returns true only if one was read. False means nothing was waiting or the
        /// read threw, which includes calls made before a connection has set stream; the exception
        /// message is not recorded here.
        /// </summary>
        public unsafe bool readChar(byte* c)
        {
            int c1 = -1;
            try
            {
                if (stream.CanRead && stream.DataAvailable)
                    c1 = stream.ReadByte();
            }
            catch (Exception)
            {
                return false;
            }
            // c1 stays -1 when nothing was read, and ReadByte returns -1 at end of stream, so both
            // cases give false.
            if (c1 > -1)
            {
                *c = (byte)c1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes buf[start] through buf[start+len-1] one byte per call, since i - start counts the
        /// bytes written: start 2 and len 3 write indices 2, 3 and 4. If a write fails part-way,
        /// the bytes before it have already been sent.
        /// </summary>
        public bool writeBuf(byte[] buf, int start, int len)
        {
            try
            {
                for (int i = start; i - start < len; i++)
                    stream.WriteByte(buf[i]);
            }
            catch (Exception ex)
            {
                lastExceptionMessage = ex.Message;
                return false;
            }
            return true;
        }

        unsafe public bool writeBuf(byte* buf, int start, int len)
        {
            try
            {
                for (int i = start; i - start < len; i++)
                    stream.WriteByte(buf[i]);
            }
            catch (Exception ex)
            {
                lastExceptionMessage = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the first len bytes of buf.
        /// </summary>
        unsafe public bool writeBuf(byte* buf, int len)
        {
            try
            {
                for (int i = 0; i < len; i++)
                    stream.WriteByte(buf[i]);
            }
            catch (Exception ex)
            {
                lastExceptionMessage = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the text as ASCII followed by CR LF; Encoding.ASCII turns characters outside ASCII
        /// into '?'.
        /// </summary>
        public bool writeLine(String line)
        {
            try
            {
                byte[] asciiBytes = System.Text.Encoding.ASCII.GetBytes(line + "\r\n");
                stream.Write(asciiBytes, 0, asciiBytes.Length);
            }
            catch (Exception ex)
            {
                lastExceptionMessage = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Like writeLine but without the line ending.
        /// </summary>
        public bool write(String line)
        {
            try
            {
                byte[] asciiBytes = System.Text.Encoding.ASCII.GetBytes(line);
                stream.Write(asciiBytes, 0, asciiBytes.Length);
            }
            catch (Exception ex)
            {
                lastExceptionMessage = ex.Message;
                return false;
            }
            return true;
        }

        public bool isOpen()
        {
            if (client != null)
                return client.Connected;
            return false;
        }

        /// <summary>
        /// Polled after beginOpen; it is false again once the connect attempt has finished either
        /// way, and isOpen then tells whether it succeeded.
        /// </summary>
        public bool isPending()
        {
            return pending;
        }

        /// <summary>
        /// Closes the connection but keeps the client object and leaves stream set.
        /// </summary>
        public void close()
        {
            if (client != null)
                client.Close();
        }

        /// <summary>
        /// Blocking connect; unlike in beginOpen, exceptions from Connect or GetStream reach the
        /// caller.
        /// </summary>
        public void open()
        {
            if (client != null)
            {
                client.Connect(deviceAddress, BluetoothService.SerialPort);
                stream = client.GetStream();
            }
        }

        /// <summary>
        /// pending is set before BeginConnect so a poller cannot see false before the callback
        /// runs; if BeginConnect itself throws, pending is cleared at once and the message kept.
        /// </summary>
        public void beginOpen()
        {
            pending = true;
            try
            {
                client.BeginConnect(deviceAddress, BluetoothService.SerialPort, new AsyncCallback(ConnectCallback), this);
            }
            catch (Exception ex)
            {
                lastExceptionMessage = ex.Message;
                pending = false;
            }
        }

        public string DeviceName
        {
            get
            {
                if (device != null)
                    return device.DeviceName;
                return "";
            }
        }

        public string LastExceptionMessage
        {
            get
            {
                return lastExceptionMessage;
            }
        }

        /// <summary>
        /// Completes beginOpen on the callback thread: it finishes the connect, switches the socket
        /// to overlapped-only I/O and opens the stream. On failure stream is left as it was and the
        /// message is recorded. pending is cleared in both cases and only after stream is set, so a
        /// caller that sees false can use the stream.
        /// </summary>
        private void ConnectCallback(System.IAsyncResult result)
        {
            try
            {
                client.EndConnect(result);
                client.Client.UseOnlyOverlappedIO = true;
                stream = client.GetStream();
            }
            catch (Exception ex)
            {
                lastExceptionMessage = ex.Message;
            }
            pending = false;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Get rid of managed resources.
                System.GC.SuppressFinalize(this);
                ReleaseClient();
            }
            else
            {
                ReleaseClient();
            }
        }

        /// <summary>
        /// Public entry point; releases the client through Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
