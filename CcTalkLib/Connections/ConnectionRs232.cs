using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Messages;

namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Connections
{
    /// <summary>
    /// ccTalk over a serial port (8 data bits, no parity, 1 stop bit, no handshake). One exchange
    /// at a time: the poll timer and the payment thread share the port.
    /// </summary>
    public class ConnectionRs232 : ICctalkConnection
    {
        private readonly object _sync = new object();
        private volatile SerialPort _port;

        public string PortName { get; set; }

        public int BaudRate { get; set; } = 9600;

        /// <summary>
        /// On a single-wire bus every byte sent comes back: read the request back and drop it
        /// before the reply.
        /// </summary>
        public bool RemoveEcho { get; set; }

        /// <summary>
        /// Milliseconds allowed for writing a request, and for its echo and whole reply to arrive.
        /// </summary>
        public int Timeout { get; set; } = 1000;

        public void Open()
        {
            lock (_sync)
            {
                if (IsOpen()) return;
                _port?.Dispose();
                var port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    WriteTimeout = Timeout
                };
                port.Open();
                _port = port;
            }
        }

        public void Close()
        {
            lock (_sync)
            {
                _port?.Dispose();
                _port = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public bool IsOpen()
        {
            var port = _port;
            return port != null && port.IsOpen;
        }

        public CctalkMessage Send(CctalkMessage request, ICctalkChecksum checksumHandler)
        {
            var frame = request.ToFrame(checksumHandler);
            lock (_sync)
            {
                if (!IsOpen()) throw new CctalkException($"ccTalk port {PortName} is not open");
                byte[] reply;
                try
                {
                    var elapsed = Stopwatch.StartNew();
                    // A late reply to an earlier request must not be taken for this one.
                    _port.DiscardInBuffer();
                    _port.Write(frame, 0, frame.Length);
                    if (RemoveEcho) Read(frame.Length, elapsed);
                    var head = Read(4, elapsed);
                    reply = new byte[head[1] + 5];
                    head.CopyTo(reply, 0);
                    Read(head[1] + 1, elapsed).CopyTo(reply, 4);
                }
                catch (TimeoutException ex)
                {
                    throw new CctalkException($"No complete ccTalk reply to {request} within {Timeout} ms", ex);
                }
                catch (IOException ex)
                {
                    throw new CctalkException($"ccTalk line error on {PortName}: {ex.Message}", ex);
                }
                if (!checksumHandler.Check(reply))
                    throw new CctalkException($"Bad checksum in the ccTalk reply {BitConverter.ToString(reply)} to {request}");
                return CctalkMessage.FromFrame(reply);
            }
        }

        private byte[] Read(int count, Stopwatch elapsed)
        {
            var buffer = new byte[count];
            for (int done = 0; done < count;)
            {
                int left = Timeout - (int)elapsed.ElapsedMilliseconds;
                if (left <= 0) throw new TimeoutException();
                _port.ReadTimeout = left;
                done += _port.Read(buffer, done, count - done);
            }
            return buffer;
        }
    }
}
