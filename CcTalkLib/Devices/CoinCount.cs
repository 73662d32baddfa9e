namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    /// <summary>
    /// How many coins of one type (coin id) were counted.
    /// </summary>
    public class CoinCount
    {
        public CoinCount()
        {
        }

        public CoinCount(string coinType, int count)
        {
            CoinType = coinType;
            Count = count;
        }

        public string CoinType { get; set; }

        public int Count { get; set; }
    }
}
