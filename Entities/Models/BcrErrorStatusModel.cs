/*
 * Pairs the device that reported an error with its fault code; both default to Ok, which is zero.
 */
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums;

namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class BcrErrorStatusModel
    {
        public BcrErrorStatusDevice device { get; set; }
        
        public BcrErrorStatusFaultCode faultCode { get; set; }
        
    }
}
