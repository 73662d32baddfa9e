/*
 * Names four payout calculation algorithms, numbered zero to three.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums
{
    public enum Cp6000CalculationAlgorythm
    {
        MinCoins = 0,
        EquiPay = 1,
        BiasPay = 2,
        SpeedPay = 3,
    }
}
