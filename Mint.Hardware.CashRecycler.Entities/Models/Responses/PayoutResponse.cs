/*
 * Payment or payout outcome sent through Actions.OnResponse: the amounts, whether it completed or
 * ran short of money, its kind and its transaction.
 */
using System;
using Mint.Hardware.CashRecycler.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Interfaces;

namespace Mint.Hardware.CashRecycler.Entities.Models.Responses
{
    public class PayoutResponse : ICashRecyclerResponse
    {
        public decimal InsertedMoney { get; set; }
        public decimal PayoutAmount { get; set; }
        public bool IsComplete { get; set; }
        public bool IsNotEnoughMoney { get; set; }
        public PayoutType PayoutType { get; set; }
        public Guid TransactionId { get; set; }
    }
}
