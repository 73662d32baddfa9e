/*
 * Marker for the responses passed to the host through Actions.OnResponse.
 */
namespace Mint.Hardware.CashRecycler.Entities.Interfaces
{
    public interface ICashRecyclerResponse
    {
    }
}
