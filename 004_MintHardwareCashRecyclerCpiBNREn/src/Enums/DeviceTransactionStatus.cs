namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums
{
    /// <summary>
    /// Active is zero, so a default value counts as active.
    /// </summary>
    public enum DeviceTransactionStatus
    {
        Active = 0,
        InActive,
    }
}
