/*
 * Banknote counts; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace Mint.Hardware.CashRecycler.Entities.Models
{
    public class BanknotesModel
    {
        public List<MoneyModel> Banknotes { get; set; } = new List<MoneyModel>();
    }
}
