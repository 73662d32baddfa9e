using Microsoft.Extensions.Logging;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Connections;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Messages;

namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    /// <summary>
    /// A device on a ccTalk line: its address, the host's address and the line it is reached on.
    /// </summary>
    public interface ICctalkDevice
    {
        byte Address { get; set; }

        byte SourceAddress { get; set; }

        ICctalkConnection Connection { get; set; }

        ILogger Log { get; set; }

        CctalkMessage CreateMessage(byte header);
    }
}
