/*
 * Contents of the cash box and payout, delivered through Actions.OnStatus and MoneyStatusResponse.
 */
using System.Collections.Generic;

namespace Mint.Hardware.CashRecycler.Entities.Models
{
    public class CashRecyclerStatus
    {
        public int CashBoxMaxCount { get; set; }
        public List<MoneyModel> CashBoxStatus { get; set; }
        public List<MoneyModel> PayoutStatus { get; set; }
    }
}
