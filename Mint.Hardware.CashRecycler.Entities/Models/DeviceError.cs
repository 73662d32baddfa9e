/*
 * One device fault, as listed in ICashRecycler.DeviceErrors and returned by GetDeviceErrors.
 */
using System;
using Mint.Hardware.CashRecycler.Entities.Enums;

namespace Mint.Hardware.CashRecycler.Entities.Models
{
    public class DeviceError
    {
        public string Key { get; set; }
        public string Description { get; set; }
        public DeviceType DeviceType { get; set; }
        public ErrorType ErrorType { get; set; }
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// E.g. "CoinRecycle Error E1: Jam" for those field values.
        /// </summary>
        public override string ToString() => $"{DeviceType} {ErrorType} {Key}: {Description}";
    }
}
