/*
 * The kind of device that a DeviceError comes from.
 */
namespace Mint.Hardware.CashRecycler.Entities.Enums
{
    public enum DeviceType
    {
        CashRecycler,
        CashReceiver,
        CashCyclingModule,
        CoinRecycle,
    }
}
