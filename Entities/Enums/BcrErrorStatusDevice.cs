namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums
{
    /// <summary>
    /// Device part named in a coin recycler error status; values match the raw status byte.
    /// </summary>
    public enum BcrErrorStatusDevice
    {
        /// <summary>
        /// No error
        /// </summary>
        Ok = 0x00,

        /// <summary>
        /// Hopper 1 error
        /// </summary>
        Hopper1 = 0x01,

        /// <summary>
        /// Hopper 2 error
        /// </summary>
        Hopper2 = 0x02,

        /// <summary>
        /// Hopper 3 error
        /// </summary>
        Hopper3 = 0x03,

        /// <summary>
        /// Hopper 4 error
        /// </summary>
        Hopper4 = 0x04,

        /// <summary>
        /// Hopper 5 error
        /// </summary>
        Hopper5 = 0x05,

        /// <summary>
        /// Hopper 6 error
        /// </summary>
        Hopper6 = 0x06,

        /// <summary>
        /// CoinAcceptor error
        /// </summary>
        CoinAcceptor = 0x64,

        /// <summary>
        /// Box error
        /// </summary>
        Cashbox = 0xFA,

        /// <summary>
        /// System error. 0xFF Fached RAM CRC error
        /// </summary>
        System = 0xFF
    }
}
