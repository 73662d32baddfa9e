/*
 * Labels transaction kinds with the codes 1 to 5.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums
{
    public enum TransactionType
    {
        Payout = 1,
        MoneyAcception =2,
        MoneyCollection =3,
        MoneyUploading = 4,
        None=5,
        /// <summary>
        /// Payment, Rest and MoneyCollecting reuse earlier values, so they compare equal to
        /// MoneyAcception, Payout and MoneyCollection.
        /// </summary>
        Payment = MoneyAcception,
        Rest = Payout,
        MoneyCollecting = MoneyCollection,
    }
}
