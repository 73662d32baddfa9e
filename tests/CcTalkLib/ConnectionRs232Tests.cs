using System.Diagnostics;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Connections;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Messages;
using Xunit;

namespace Mint.Hardware.CashRecycler.CpiBNR.Tests
{
    /// <summary>
    /// ccTalk framing through ConnectionRs232 on a pseudo-terminal; the test plays device 2 on a
    /// single-wire bus (it echoes each request before replying).
    /// </summary>
    public class ConnectionRs232Tests
    {
        // Host 1 -> device 2, header 231, data FF FF: 2+2+1+231+255+255 = 746 = 234 mod 256, so the checksum is 22.
        private static readonly byte[] RequestFrame = { 2, 2, 1, 231, 0xFF, 0xFF, 22 };

        // Device 2 -> host 1, ACK (header 0), data 12 34: 1+2+2+0+0x12+0x34 = 75, so the checksum is 181.
        private static readonly byte[] GoodReply = { 1, 2, 2, 0, 0x12, 0x34, 181 };

        [Fact]
        public void Request_frame_is_dest_len_src_header_data_and_a_checksum_that_makes_the_sum_zero()
        {
            Exchange(GoodReply, out var sent);

            Assert.Equal(RequestFrame, sent);
            Assert.Equal(0, sent.Sum(b => b) % 256);
        }

        [Fact]
        public void Echo_is_dropped_and_the_reply_is_decoded()
        {
            var reply = Exchange(GoodReply, out _);

            Assert.Equal(1, reply.DestAddr);
            Assert.Equal(2, reply.SourceAddr);
            Assert.Equal(0, reply.Header);
            Assert.Equal(new byte[] { 0x12, 0x34 }, reply.Data);
        }

        [Theory]
        [InlineData(new byte[] { 1, 2, 2, 0, 0x12, 0x34, 182 })]
        [InlineData(null)]
        public void Reply_with_a_bad_checksum_or_no_reply_is_refused_within_the_timeout(byte[] reply)
        {
            var elapsed = Stopwatch.StartNew();

            Assert.Throws<CctalkException>(() => Exchange(reply, out _));
            Assert.True(elapsed.ElapsedMilliseconds < 2000, $"took {elapsed.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Sends RequestFrame's message; the device reads it, echoes it, then writes reply (none if
        /// null). Returns what Send returned; sent is what the device received.
        /// </summary>
        private static CctalkMessage Exchange(byte[] reply, out byte[] sent)
        {
            using var pty = Cp6000Simulator.Pty.Open();
            using var connection = new ConnectionRs232 { PortName = pty.SlavePath, BaudRate = 115200, RemoveEcho = true, Timeout = 300 };
            connection.Open();
            var device = Task.Run(() =>
            {
                var request = new List<byte>();
                var buffer = new byte[RequestFrame.Length];
                for (int n; request.Count < buffer.Length && (n = pty.Read(buffer, 2000)) > 0;)
                    request.AddRange(buffer.Take(n));
                pty.Write(request.ToArray(), request.Count);
                if (reply != null) pty.Write(reply, reply.Length);
                return request.ToArray();
            });
            var request = new CctalkMessage { DestAddr = 2, SourceAddr = 1, Header = 231, Data = new byte[] { 0xFF, 0xFF } };
            try
            {
                return connection.Send(request, CctalkChecksum.Instance);
            }
            finally
            {
                Assert.True(device.Wait(2000), "the device got no request");
                sent = device.Result;
            }
        }
    }
}
