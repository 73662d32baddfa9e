/*
 * Row shape for one denomination line of a transaction, linked to its parent by both an integer id
 * and a Guid, with a count and a creation time.
 */
using System;

namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Models
{
    public class TransactionDetailSqlModel
    {
        public int Id { get; set; }
        public string Denomination { get; set; }
        public int Count { get; set; }
        public DateTime CreatedAt { get; set; }
        public int TransactionId { get; set; }
        public Guid TransactionGuidId { get; set; }
    }
}
