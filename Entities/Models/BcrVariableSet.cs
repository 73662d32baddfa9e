/*
 * Holds counts of recognized coins and of hoppers, plus a one-byte refill mode.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class BcrVariableSet
    {
        public int CointsRecognizedNo { get; set; }
        public int HoppersNo { get; set; }
        public byte RefillMode { get; set; }
    }
}
