using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Mint.Hardware.CashRecycler.CpiBNR.Repositories;
using System;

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
        /// Not awaited; failures are not reported to the caller.
        /// </summary>
        public void CreateTransactionDetail(TransactionDetailSqlModel model)
        {
            // The column is named _Count in the table but bound from the Count property.
            _sqLiteRepository.ExecuteNonQueryAsync($"INSERT INTO TransactionDetails (Denomination, _Count, CreatedAt, TransactionId) VALUES (@Denomination," +
                $"@Count," +
                $"@CreatedAt," +
                $"@TransactionGuidId)",
                new
                {
                    Denomination = $"{model.Denomination}",
                    model.Count,
                    CreatedAt = $"{model.CreatedAt}",
                    TransactionGuidId = $"{model.TransactionGuidId}"
                });
        }
    }
}
