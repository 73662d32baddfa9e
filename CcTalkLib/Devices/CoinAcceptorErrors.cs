namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    public enum CoinAcceptorErrors : byte
    {
        /// <summary>
        /// The device reported a fault while coins were moving.
        /// </summary>
        Strimming = 1,
        DispenseFailed = 2
    }
}
