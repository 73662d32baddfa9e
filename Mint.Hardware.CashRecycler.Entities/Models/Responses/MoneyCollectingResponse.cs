/*
 * Result of the MoneyCollection and FinishMoneyCollection calls: banknotes in the cash box and the
 * payout emptying result.
 */
using Mint.Hardware.CashRecycler.Entities.Interfaces;

namespace Mint.Hardware.CashRecycler.Entities.Models.Responses
{
    public class MoneyCollectingResponse : ICashRecyclerResponse
    {
        public BanknotesModel BanknotesInCashbox { get; set; }
        public PayoutEmptyingResult PayoutEmptyingResult { get; set; }
    }
}
