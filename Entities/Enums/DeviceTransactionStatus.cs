namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums
{
    /// <summary>
    /// Values are fixed numbers; keep them unchanged if they are stored or exchanged.
    /// Active is zero, so a default value counts as active.
    /// </summary>
    public enum DeviceTransactionStatus
    {
        Enabled = 0,
        Disabled = 1,
        Rejected = 2,
        Busy = 3,
        Active = 0,
        InActive,
        Idle = Enabled,
        Ready = Enabled,
        InProgress = Busy,
        IsProcessing = Busy,
    }

    public enum DeviceInitializationStatus
    {
        Initialize = 0,

    }

}
