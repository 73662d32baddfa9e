namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    /// <summary>
    /// The fault code of a self check (header 232); any value other than Ok is a fault.
    /// </summary>
    public enum CctalkDeviceStatus : byte
    {
        Ok = 0,
        UnspecifiedFault = 255
    }
}
