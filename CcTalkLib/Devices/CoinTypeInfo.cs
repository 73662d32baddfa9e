namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    /// <summary>
    /// One coin of the coin configuration: its name (coin id) and value in minor units.
    /// </summary>
    public class CoinTypeInfo
    {
        public string Name { get; set; }

        public decimal Value { get; set; }
    }
}
