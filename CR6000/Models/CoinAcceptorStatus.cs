namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000.Models
{
    public enum CoinAcceptorStatus
    {
        /// <summary>
        /// Zero is the default, so an unset acceptor status reads as Disabled.
        /// </summary>
        Disabled = 0,
        Enabled = 1
    }//end enum
}//end namespace
