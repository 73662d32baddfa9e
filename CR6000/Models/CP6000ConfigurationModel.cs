/*
 * Holds the device settings: coin type details keyed by a byte value, plus the port name as a
 * string.
 */
using System.Collections.Generic;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices;

namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000.Models
{
    public class CP6000ConfigurationModel
    {
        public Dictionary<byte, CoinTypeInfo> CoinConfiguration { get; set; }
        public string PortName { get; set; }
    }//end class
}//end namespace
