/*
 * Holds main-module settings: the dispense algorithm choice, the device serial number text and the
 * currency code text.
 */
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums;

namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class BNRMainModuleConfigurationModel
    {
        public BNRMainModuleDispeseAlgorythm DispeseAlgorythm { get; set; }

        public string DeviceSerialNr { get; set; }

        public string CurrencyCode { get; set; }
    }
}
