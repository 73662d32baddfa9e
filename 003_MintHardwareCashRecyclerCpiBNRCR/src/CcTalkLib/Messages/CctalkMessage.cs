using System;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib;

namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Messages
{
    /// <summary>
    /// One ccTalk frame: [destination][data length][source][header][data...][checksum].
    /// </summary>
    public class CctalkMessage
    {
        public const int MaxDataLength = 252;

        private byte[] _data = Array.Empty<byte>();

        public byte DestAddr { get; set; }

        public byte SourceAddr { get; set; }

        public byte Header { get; set; }

        /// <summary>
        /// Never null: null is stored as an empty array.
        /// </summary>
        public byte[] Data
        {
            get => _data;
            set => _data = value ?? Array.Empty<byte>();
        }

        public int DataLength => _data.Length;

        public byte[] ToFrame(ICctalkChecksum checksumHandler)
        {
            if (_data.Length > MaxDataLength)
                throw new CctalkException($"ccTalk data too long: {_data.Length} bytes, at most {MaxDataLength}");
            var frame = new byte[_data.Length + 5];
            frame[0] = DestAddr;
            frame[1] = (byte)_data.Length;
            frame[2] = SourceAddr;
            frame[3] = Header;
            _data.CopyTo(frame, 4);
            checksumHandler.CalcAndApply(frame);
            return frame;
        }

        /// <summary>
        /// Decodes a whole frame whose length byte and checksum have already been checked.
        /// </summary>
        public static CctalkMessage FromFrame(byte[] frame)
        {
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
            return $"[{SourceAddr}->{DestAddr} header {Header} data {BitConverter.ToString(_data)}]";
        }
    }
}
