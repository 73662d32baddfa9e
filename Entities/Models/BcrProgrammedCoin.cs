/*
 * Pairs a coin name with its numeric programmed position.
 */
namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class BcrProgrammedCoin
    {
        public int Position { get; set; }
        public string Name { get; set; }
    }
}
