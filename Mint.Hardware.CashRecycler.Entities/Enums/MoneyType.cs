/*
 * Banknote is another name for Money, so both have value 0.
 */
namespace Mint.Hardware.CashRecycler.Entities.Enums
{
    public enum MoneyType
    {
        Money,
        Banknote = Money,
        Coin,
    }
}
