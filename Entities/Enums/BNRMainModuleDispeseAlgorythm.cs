/*
 * Lists the main-module dispense algorithm choices, each with a fixed numeric code.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums
{
    public enum BNRMainModuleDispeseAlgorythm
    {
        MixAlgorithm= 6041,
        MinBills = 6044,
        OptimumChange = 6064,
        CashBox = 6065,
    }
}
