/*
 * Pairs a capacity figure with the hopper's bowl type.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000.Models
{
    public class HopperCapacity
    {
        public int Capacity { get; set; }

        public HopperType HopperType { get; set; }
    }//end class
}//end namespace
