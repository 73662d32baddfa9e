/*
 * Builds and parses ccTalk frames: ConnectionRs232.Send writes the output of ToFrame and decodes
 * checked replies with FromFrame, so both must share one byte layout.
 */
using System;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib;

namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Messages
{
    /// <summary>
    /// One ccTalk frame: [destination][data length][source][header][data...][checksum].
    /// </summary>
    public class CctalkMessage
    {
        public byte DestAddr { get; set; }

        public byte SourceAddr { get; set; }

        public byte Header { get; set; }

        public byte[] Data { get; set; } = Array.Empty<byte>();

        public int DataLength => Data.Length;

        public byte[] ToFrame(ICctalkChecksum checksumHandler)
        {
            // Four leading bytes, the data, then one checksum byte; e.g. two data bytes give a
            // 7-byte frame.
            var frame = new byte[Data.Length + 5];
            frame[0] = DestAddr;
            frame[1] = (byte)Data.Length;
            frame[2] = SourceAddr;
            frame[3] = Header;
            Data.CopyTo(frame, 4);
            // Must come last, because the checksum covers every byte written before it.
            checksumHandler.CalcAndApply(frame);
            return frame;
        }

        /// <summary>
        /// Decodes a whole frame whose length byte and checksum have already been checked.
        /// </summary>
        public static CctalkMessage FromFrame(byte[] frame)
        {
            // Data is copied out of the frame, so later changes to the frame leave the message as
            // it is.
            return new CctalkMessage
            {
                DestAddr = frame[0],
                SourceAddr = frame[2],
                Header = frame[3],
                Data = frame.AsSpan(4, frame[1]).ToArray()
            };
        }

        public override string ToString()
        {
            return $"[{SourceAddr}->{DestAddr} header {Header} data {BitConverter.ToString(Data)}]";
        }
    }
}
