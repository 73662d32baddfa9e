namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums
{
    /// <summary>
    /// Values are fixed numbers; keep them unchanged if they are stored or exchanged.
    /// </summary>
    public enum DeviceTransactionStatus
    {
        Enabled = 0,
        Disabled = 1,
        Rejected = 2,
        Busy = 3,
    }

    public enum DeviceInitializationStatus
    {
        Initialize = 0,

    }

}
