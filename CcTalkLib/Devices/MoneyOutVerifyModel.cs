/*
 * A payout result whose amounts are all set once through the constructor and cannot change
 * afterwards.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    /// <summary>
    /// Result of a payout (header 124), amounts in minor units.
    /// </summary>
    public class MoneyOutVerifyModel
    {
        public MoneyOutVerifyModel(decimal paidAmount, decimal expectedAmount, int status)
        {
            PaidAmount = paidAmount;
            ExpectedAmount = expectedAmount;
            Status = status;
        }

        public decimal PaidAmount { get; }

        public decimal ExpectedAmount { get; }

        /// <summary>
        /// Computed on every read, e.g. expected 500 and paid 300 give 200; negative when more was
        /// paid than expected.
        /// </summary>
        public decimal UnpaidAmount => ExpectedAmount - PaidAmount;

        public int Status { get; }
    }
}
