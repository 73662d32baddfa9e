/*
 * One audit counter reading, located by audit index and counter index, with its value and
 * description.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class CoinAuditCounter
    {
        public int AuditIndex { get; set; }

        public int CounterIndex { get; set; }

        public int Counter { get; set; }

        public string Description { get; set; }
    }
}
