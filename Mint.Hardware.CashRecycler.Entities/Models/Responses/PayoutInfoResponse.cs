/*
 * List of payout denominations; the list starts empty.
 */
using System.Collections.Generic;

namespace Mint.Hardware.CashRecycler.Entities.Models.Responses
{
    public class PayoutInfoResponse
    {
        public List<MoneyModel> PayoutInfo { get; set; } = new List<MoneyModel>();
    }
}
