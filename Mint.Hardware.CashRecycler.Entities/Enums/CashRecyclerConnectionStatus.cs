/*
 * Result of Init, GetDeviceStatus and TestDevice in ICashRecycler.
 */
namespace Mint.Hardware.CashRecycler.Entities.Enums
{
    public enum CashRecyclerConnectionStatus
    {
        Offline,
        Online,
        TransportError,
    }
}
