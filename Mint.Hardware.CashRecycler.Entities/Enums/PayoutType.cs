/*
 * Kind of payout reported in a PayoutResponse.
 */
namespace Mint.Hardware.CashRecycler.Entities.Enums
{
    public enum PayoutType
    {
        Common,
        EmptyEscrowRollback,
    }
}
