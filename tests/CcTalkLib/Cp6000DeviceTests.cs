/*
 * Runs a CP6000 simulator process and talks to it over its serial port. A CoinAcceptorExtended
 * opens and initialises the line. A CP6000CctalkDevice at the same address then sends its commands
 * through that connection.
 */
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Connections;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices;
using Mint.Hardware.CashRecycler.CpiBNR.CR6000;
using Xunit;

namespace Mint.Hardware.CashRecycler.CpiBNR.Tests
{
    /// <summary>
    /// CP6000 commands that no CpiBNR job sends, against the CP6000 stand-in.
    /// </summary>
    public class Cp6000DeviceTests
    {
        [Fact]
        public void Payout_sum_is_read_whole_and_a_list_payout_ends_once_the_singulator_stops()
        {
            using var kiosk = new Kiosk(coins: true);
            using var coins = new CoinAcceptorExtended(2, new ConnectionRs232 { PortName = kiosk.Port, BaudRate = 115200, RemoveEcho = true }, CoinAcceptor.DefaultConfig);
            coins.Init();
            var device = new CP6000CctalkDevice { Address = 2, Connection = coins.Connection };

            device.PayMoneyOut(300);

            // The 300 paid out is read back as one sum. MoneyOutTransaction with an empty list
            // must still return a result once the singulator stops.
            Assert.Equal(300, device.RequestMoneyOut());
            Assert.NotNull(coins.MoneyOutTransaction(new List<CoinCount>()));
        }
    }
}
