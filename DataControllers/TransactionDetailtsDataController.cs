/*
 * Writes one transaction detail row per call into the TransactionDetails table, linked to its
 * parent transaction through the TransactionId column.
 */
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Mint.Hardware.CashRecycler.CpiBNR.Repositories;
using System;
using System.Threading.Tasks;

namespace Mint.Hardware.CashRecycler.CpiBNR.DataControllers
{
    public class TransactionDetailtsDataController
    {
        private const string TableName = "TransactionDetails";
        private const string Fields = "Denomination, _Count, CreatedAt, TransactionId";
        private readonly ISqLiteRepository _sqLiteRepository;

        public TransactionDetailtsDataController(ISqLiteRepository sqLiteRepository)
        {
            _sqLiteRepository = sqLiteRepository;
        }

        /// <summary>
        /// The returned task completes when the row is stored, and faults if the insert fails;
        /// await the parent transaction's insert first.
        /// </summary>
        public Task CreateTransactionDetail(TransactionDetailSqlModel model)
        {
            // Denomination and TransactionGuidId are interpolated into strings, so both are bound
            // as text parameters whatever their model types. @Count fills the _Count column,
            // @TransactionGuidId fills TransactionId, and CreatedAt is passed unchanged from the
            // model.
            return _sqLiteRepository.ExecuteNonQueryAsync($"INSERT INTO TransactionDetails (Denomination, _Count, CreatedAt, TransactionId) VALUES (@Denomination," +
                $"@Count," +
                $"@CreatedAt," +
                $"@TransactionGuidId)",
                new
                {
                    Denomination = $"{model.Denomination}",
                    model.Count,
                    model.CreatedAt,
                    TransactionGuidId = $"{model.TransactionGuidId}"
                });
        }
    }
}
