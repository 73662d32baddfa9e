namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    /// <summary>
    /// Represents counts of bills in the container
    /// </summary>
    public class BnrCashCount
    {
        /// <summary>
        /// Number of bills in the container
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Refilling counter. It increases during filling the cash container only
        /// </summary>
        public int DepositCount { get; set; }

        /// <summary>
        /// Value of DepositCount after the device has been initialized.
        /// </summary>
        public int InitialCount { get; set; }

        /// <summary>
        /// Depends on type of device. May has different meaning
        /// </summary>
        public int DisapearedCount { get; set; }

        /// <summary>
        /// Moving counter. It increases during moving the bill from the recycler to the tube
        /// </summary>
        public int EmptiedCount { get; set; }

        /// <summary>
        /// Forgery Counter. It is not used in Cpi Sensors
        /// </summary>
        public int ForgeryCount { get; set; }

        /// <summary>
        /// Reject Counter. Increases when checking security parameters has been failed
        /// </summary>
        public int RetractedCount { get; set; }
    }
}
