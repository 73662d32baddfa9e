/*
 * Holds a dispense algorithm choice and a serial number string.
 */
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums;

namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class BnrConfiguration
    {
        public BNRMainModuleDispeseAlgorythm DispeseAlgorithm { get; set; }

        public string SerialNr { get; set; }
    }
}
