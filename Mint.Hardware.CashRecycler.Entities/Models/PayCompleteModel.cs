/*
 * Amount inserted and amount paid out for one payment.
 */
namespace Mint.Hardware.CashRecycler.Entities.Models
{
    public class PayCompleteModel
    {
        public decimal InsertedMoney { get; set; }
        public decimal Payout { get; set; }
    }
}
