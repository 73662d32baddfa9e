/*
 * Severity or category of a DeviceError, held in its ErrorType property.
 */
namespace Mint.Hardware.CashRecycler.Entities.Enums
{
    public enum ErrorType
    {
        Info,
        Warning,
        Error,
        Critical,
        CriticalError,
        Device,
        HardwareError,
        UserError,
        SomethingHasErrorsButCanBeFixed,
    }
}
