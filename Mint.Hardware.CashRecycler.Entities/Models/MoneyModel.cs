/*
 * Count of one denomination with its unit value and money type; the example sets MaxCount only in
 * money-status-set.
 */
using Mint.Hardware.CashRecycler.Entities.Enums;

namespace Mint.Hardware.CashRecycler.Entities.Models
{
    public class MoneyModel
    {
        public string Denomination { get; set; }
        public int Count { get; set; }
        public int MaxCount { get; set; }
        public decimal Value { get; set; }
        public MoneyType MoneyType { get; set; }
    }
}
