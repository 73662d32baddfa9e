using System;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Connections;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Enums;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Messages;

namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    /// <summary>
    /// The commands every ccTalk device answers; device classes add their own on top.
    /// </summary>
    public class GenericCctalkDevice : ICctalkDevice
    {
        protected ICctalkChecksum _checksumHandler = CctalkChecksum.Instance;

        public byte Address { get; set; }

        /// <summary>
        /// The host's address, 1 by convention.
        /// </summary>
        public byte SourceAddress { get; set; } = 1;

        public ICctalkConnection Connection { get; set; }

        public ILogger Log { get; set; } = NullLogger.Instance;

        public CctalkMessage CreateMessage(byte header)
        {
            return new CctalkMessage { DestAddr = Address, SourceAddr = SourceAddress, Header = header };
        }

        /// <summary>
        /// Header 245; "Coin Acceptor" gives CoinAcceptor (spaces dropped, case ignored), an
        /// unknown name gives Unknown.
        /// </summary>
        public CctalkDeviceTypes CmdRequestEquipmentCategory()
        {
            var name = ParseAsciiHelper(Request(CctalkHeader.RequestEquipmentCategoryId)).Replace(" ", "");
            return Enum.GetValues<CctalkDeviceTypes>()
                .FirstOrDefault(t => string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Header 242: three bytes, least significant first.
        /// </summary>
        public int CmdGetSerial()
        {
            var data = Request(CctalkHeader.RequestSerialNumber);
            if (data.Length < 3) throw new CctalkException("Serial number reply shorter than 3 bytes");
            return data[0] | data[1] << 8 | data[2] << 16;
        }

        public string CmdRequestManufacturerId()
        {
            return ParseAsciiHelper(Request(CctalkHeader.RequestManufacturerId));
        }

        public string CmdRequestProductCode()
        {
            return ParseAsciiHelper(Request(CctalkHeader.RequestProductCode));
        }

        /// <summary>
        /// Header 254; true when the device answers with an ACK.
        /// </summary>
        public bool CmdSimplePoll()
        {
            return Connection.Send(CreateMessage((byte)CctalkHeader.SimplePoll), _checksumHandler).Header == (byte)CctalkHeader.Ack;
        }

        /// <summary>
        /// Header 228 with one status byte; returns the reply data.
        /// </summary>
        public byte[] SetMasterInhibitStatus(int status)
        {
            var request = CreateMessage((byte)CctalkHeader.ModifyMasterInhibitStatus);
            request.Data = new[] { (byte)status };
            return Connection.Send(request, _checksumHandler).Data;
        }

        /// <summary>
        /// ASCII text without trailing NULs and spaces, so a blank field gives "".
        /// </summary>
        public static string ParseAsciiHelper(byte[] data)
        {
            return Encoding.ASCII.GetString(data).TrimEnd('\0', ' ');
        }

        private byte[] Request(CctalkHeader header)
        {
            return Connection.Send(CreateMessage((byte)header), _checksumHandler).Data;
        }
    }
}
