/*
 * Result of emptying the payout: counts per denomination plus unrecognized and total note counts;
 * the list starts empty.
 */
using System.Collections.Generic;

namespace Mint.Hardware.CashRecycler.Entities.Models
{
    public class PayoutEmptyingResult
    {
        public List<MoneyModel> NotesCounts { get; set; } = new List<MoneyModel>();
        public int NotRecognizedNotesCount { get; set; }
        public int TotalNotesInPayout { get; set; }
    }
}
