/*
 * Input kinds for a CustomWindowModel; only Text is defined.
 */
namespace Mint.Hardware.CashRecycler.Entities.Enums
{
    public enum CustomWindowInputType
    {
        Text,
    }
}
