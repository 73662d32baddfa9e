/*
 * Returned by GetMoneyStatus; wraps the current CashRecyclerStatus.
 */
namespace Mint.Hardware.CashRecycler.Entities.Models.Responses
{
    public class MoneyStatusResponse
    {
        public CashRecyclerStatus Status { get; set; }
    }
}
