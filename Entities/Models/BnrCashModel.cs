/*
 * Describes one cash denomination by integer value, count held, variant text and currency text.
 */
using Mint.Hardware.CashRecycler.Entities.Models;

namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class BnrCashModel
    {

        public int Value { get; set; }
        public int Count { get; set; }

        public string Variant { get; set; }

        public string Currency { get; set; }

    }
}
