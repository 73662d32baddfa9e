/*
 * Pairs a coin type number with a count. Both are set through the constructor and stay settable
 * afterwards.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000.Models
{
    public class CoinModel
    {
        public int CoinType { get; set; }

        public int Count { get; set; }

        public CoinModel(int coinType, int count)
        {
            CoinType = coinType;
            Count = count;
        }
    }//end class
}//end namespace
