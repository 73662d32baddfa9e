using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Mint.Hardware.CashRecycler.CpiBNR.Repositories;
using System.Globalization;
using System.Threading;

namespace Mint.Hardware.CashRecycler.CpiBNR.DataControllers
{
    public class TransactionDataController
    {
        private const string TableName = "_Transaction";
        private const string Fields = "Id, TransactionTypeId, RequestedAmount, AcceptedAmount, TransactionStatus, Message, CreatedAt, UpdatedAt";

        private readonly ISqLiteRepository _sqLiteRepository;

        public TransactionDataController(ISqLiteRepository sqLiteRepository)
        {
            _sqLiteRepository = sqLiteRepository;            
        }

        /// <summary>
        /// The returned task is not awaited, so the caller cannot observe completion or errors.
        /// </summary>
        public void CreateTransaction(TransactionSqlModel model)
        {
            // Sets en-GB for the rest of this thread, because the interpolations below format
            // decimals and dates with the current culture, e.g. 13/05/2024 rather than 5/13/2024.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-GB");
            _sqLiteRepository.ExecuteNonQueryAsync($"INSERT INTO {TableName} ({Fields}) VALUES (@Id," +
                $"@TransactionTypeId," +
                $"@RequestedAmount," +
                $"@AcceptedAmount," +
                $"@TransactionStatus,@Message," +
                $"@CreatedAt," +
                $"@UpdatedAt)",
                new
                {
                    Id = $"{model.Id}",
                    TransactionTypeId = (int)model.TransactionTypeId,
                    RequestedAmount = $"{model.RequestedAmount}",
                    AcceptedAmount = $"{model.AcceptedAmount}",
                    TransactionStatus = $"{model.TransactionStatus}",
                    Message = $"{model.Message}",
                    CreatedAt = $"{model.CreatedAt}",
                    UpdatedAt = $"{model.UpdatedAt}"
                });
        }
    }
}
