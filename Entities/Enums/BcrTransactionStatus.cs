/*
 * Names the transaction phases by one-byte codes from 0x01 to 0x07, with Unknown set to 0xFF.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums
{
    public enum BcrTransactionStatus
    {
        WaitingForCoin = 0x01,
        ProcessingMonetIn = 0x02,
        ProcessingFinished = 0x03,
        ChangeOutputFlapOpen = 0x04,
        TransactionStart = 0x05,
        CoinsCalculationPhase = 0x06,
        Idle = 0x07,
        Unknown =0xFF
    }
}
