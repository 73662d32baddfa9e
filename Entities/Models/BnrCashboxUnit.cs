/*
 * Pairs a cash type label with the number of units counted.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class BnrCashboxUnit
    {
        public string cashType { get; set; }
        public int cashCount { get; set; }
    }
}
