/*
 * Holds port name and baud rate for the link, coin configuration text and a one-byte device
 * number.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class BcrConfiguration
    {
        public string PortName { get; set; }

        public int BaudRate { get; set; }

        public string CoinConfiguration { get; set; }

        public byte DeviceNumber { get; set; }
    }
}
