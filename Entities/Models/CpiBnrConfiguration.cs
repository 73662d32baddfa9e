/*
 * Top-level settings combining currency, multiplier, change and float limits, and the loader and
 * coin recycler switches, with the two nested sub-configurations.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class CpiBnrConfiguration
    {
        /// <summary>
        /// Creates both nested configurations up front so their properties can be set at once; the
        /// other values start at false, zero or null.
        /// </summary>
        public CpiBnrConfiguration()
        {
            BcrConfiguration = new BcrConfiguration();
            BnrConfiguration = new BnrConfiguration();
        }
        public bool UseCoinRecycler { get; set; }
        public string CurrencyCode { get; set; }
        public int Multiplier { get; set; }
        public int MaxChangeNominal { get; set; }
        public int MinFloatLevel { get; set; }
        public BnrConfiguration BnrConfiguration { get; set; }
        public BcrConfiguration BcrConfiguration { get; set; }
        public bool UseLoader { get; set; }
    }
}
