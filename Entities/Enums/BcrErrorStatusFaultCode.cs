namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums
{
    /// <summary>
    /// Fault codes follow the device byte ranges: hoppers from 0x01, the coin acceptor from 0x65,
    /// the cashbox from 0xFB.
    /// </summary>
    public enum BcrErrorStatusFaultCode
    {
        /// <summary>
        /// No fault
        /// </summary>
        Ok = 0x00,

        /// <summary>
        /// Empty detected
        /// </summary>
        HopperEmpty = 0x01,

        /// <summary>
        /// Jam detected
        /// </summary>
        HopperJam = 0x02,

        /// <summary>
        /// Fraud attempt detected
        /// </summary>
        HopperFraudAttempt = 0x03,

        /// <summary>
        /// Hopper faulty
        /// </summary>
        HopperFault = 0x04,

        /// <summary>
        /// Coin present sensor jam
        /// </summary>
        CoinAcceptorJam = 0x65,

        /// <summary>
        /// Coin rejected due to maybe, e.g. a magnet taped to it
        /// </summary>
        CoinAcceptorFraudAttempt = 0x66,

        /// <summary>
        /// Acceptor faulty
        /// </summary>
        CoinAcceptorFault = 0x67,

        /// <summary>
        /// Waiting for coins to move from acceptor onto manifold.
        /// </summary>
        CoinAcceptorToManifoldOptoFault = 0x68,

        /// <summary>
        /// Is full
        /// </summary>
        CashboxFull = 0xFB,

        /// <summary>
        /// Cashbox
        /// </summary>
        CashboxMissing = 0xFC,

        /// <summary>
        /// Unspecified error
        /// </summary>
        Other = 0xFF
    }
}
