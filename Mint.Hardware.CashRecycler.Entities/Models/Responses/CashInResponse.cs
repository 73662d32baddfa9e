/*
 * Reports one accepted note or coin through Actions.OnResponse, tagged with the transaction it
 * belongs to.
 */
using System;
using Mint.Hardware.CashRecycler.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Interfaces;

namespace Mint.Hardware.CashRecycler.Entities.Models.Responses
{
    public class CashInResponse : ICashRecyclerResponse
    {
        public double Value { get; set; }
        public MoneyType MoneyType { get; set; }
        public string Denomination { get; set; }
        public Guid TransactionId { get; set; }
    }
}
