/*
 * Lists servicing states; None is zero, so it is the default value.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000.Models
{
    public enum CR6000ServiceStatus
    {
        None = 0,
        ServicingRecommended = 1,
        ServicingOverdue = 2,
        DeviceServiced = 3,
    }//end enum
}//end namespace
