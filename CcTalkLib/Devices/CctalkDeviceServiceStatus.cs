namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    /// <summary>
    /// Modes of the service status request (header 104).
    /// </summary>
    public enum CctalkDeviceServiceStatus : byte
    {
        Normal = 0,
        ResetMechanism = 1,
        HomeMechanism = 2,
        SrpAutoDetect = 3
    }
}
