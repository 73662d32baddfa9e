/*
 * Records how many coins of one identifier sit in a numbered hopper.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class CoinHopperBalance
    {
        public int HopperNo { get; set; }
        public string CoinIdentifier { get; set; }
        public int Count { get; set; }
    }
}
