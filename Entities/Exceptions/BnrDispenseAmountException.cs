/*
 * Exception for dispense amount failures that carries the requested payout amount, the amount
 * actually paid and a not-enough-money flag, all read-only once set.
 */
using System;

namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Exceptions
{
    public class BnrDispenseAmountException : Exception
    {
        private decimal _payoutAmount;
        private decimal _paidAmount;

        //NotEnoughMoneyType in NV200 represents HopperEmpty (NotEnoughMoneyType = 2),
        // in other devices it is global
        private bool _isNoEnoughMoney;
        public BnrDispenseAmountException()
        {

        }

        /// <summary>
        /// The amounts default to zero and the flag to false, so passing only a message yields zero
        /// payout, zero paid and no shortage.
        /// </summary>
        public BnrDispenseAmountException(string message, decimal payoutAmount = 0, decimal paidAmount = 0, bool isNoEnoughMoney = false) : base(message)
        {
            _payoutAmount = payoutAmount;
            _paidAmount = paidAmount;
            _isNoEnoughMoney = isNoEnoughMoney;
        }

        /// <summary>
        /// Only the message and the inner exception are kept here; both amounts stay zero and the
        /// flag stays false.
        /// </summary>
        public BnrDispenseAmountException(string message, Exception inner) : base(message, inner)
        {
            
        }

        public decimal PayoutAmount { get => _payoutAmount; }
        public decimal PaidAmount { get => _paidAmount; }

        public bool IsNoEnoughMoney { get => _isNoEnoughMoney; }
    }
}
