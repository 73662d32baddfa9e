/*
 * Distinguishes single-bowl from double-bowl hoppers. SingleBowl is zero, so it is the default.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000.Models
{
    public enum HopperType
    {
        SingleBowl = 0,
        DoubleBowl = 1
    }
}
