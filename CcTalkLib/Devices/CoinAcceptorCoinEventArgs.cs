using System;

namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    /// <summary>
    /// An accepted coin and the route (hopper) it went to.
    /// </summary>
    public class CoinAcceptorCoinEventArgs : EventArgs
    {
        public byte RoutePath { get; set; }
    }
}
