/*
 * Wraps a list of money entries for cashbox content; the list is null until assigned.
 */
using Mint.Hardware.CashRecycler.Entities.Models;
using System.Collections.Generic;

namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class BnrCashboxContentModel
    {
        public List<MoneyModel> cashboxUnits { get; set; } 
    }
}
