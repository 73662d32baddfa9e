/*
 * Pairs a denomination string with a bill count for that denomination.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.BNRMainModule.Models
{
    public class DenominationBillCount
    {
        public string Denomination { get; set; }
        public int Count { get; set; }
    }
}
