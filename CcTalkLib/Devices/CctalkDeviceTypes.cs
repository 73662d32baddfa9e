namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    /// <summary>
    /// Equipment categories (header 245); the names match the category text without spaces.
    /// </summary>
    public enum CctalkDeviceTypes
    {
        Unknown = 0,
        CoinAcceptor,
        Payout,
        BillValidator,
        Changer
    }
}
