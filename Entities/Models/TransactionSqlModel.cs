/*
 * Row shape for one transaction: Guid key, type, requested and accepted amounts, status text,
 * message, and creation and update times.
 */
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums;
using System;

namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class TransactionSqlModel
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Because the enum's aliases share codes, a stored Payment cannot be told apart from
        /// MoneyAcception.
        /// </summary>
        public TransactionType TransactionTypeId { get; set; }
        public decimal RequestedAmount { get; set; }
        public decimal AcceptedAmount { get; set; }
        public string TransactionStatus { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
