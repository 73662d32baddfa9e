/*
 * Writes one transaction record into the _Transaction table of the SQLite database through the
 * injected repository. CreateTransaction turns the model into a parameter object, and the
 * repository opens a connection for this one insert and disposes it afterwards.
 */
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Mint.Hardware.CashRecycler.CpiBNR.Repositories;
using System.Globalization;
using System.Threading.Tasks;

namespace Mint.Hardware.CashRecycler.CpiBNR.DataControllers
{
    public class TransactionDataController
    {
        private const string TableName = "_Transaction";
        /// <summary>
        /// The column order must match the order of the VALUES placeholders in CreateTransaction,
        /// because the two lists are paired by position.
        /// </summary>
        private const string Fields = "Id, TransactionTypeId, RequestedAmount, AcceptedAmount, TransactionStatus, Message, CreatedAt, UpdatedAt";

        /// <summary>
        /// Each repository call opens and disposes its own connection, so this controller keeps no
        /// connection open between calls.
        /// </summary>
        private readonly ISqLiteRepository _sqLiteRepository;

        public TransactionDataController(ISqLiteRepository sqLiteRepository)
        {
            _sqLiteRepository = sqLiteRepository;            
        }

        /// <summary>
        /// The returned task completes when the row is stored, and faults if the insert fails.
        /// </summary>
        public Task CreateTransaction(TransactionSqlModel model)
        {
            // The amounts are formatted with en-GB, whatever the caller's culture; the dates go
            // through the registered DateTimeTypeHandler.
            var culture = CultureInfo.CreateSpecificCulture("en-GB");
            // Id, TransactionStatus and Message are stored as interpolated text, so a null Message
            // becomes an empty string rather than NULL. TransactionTypeId is stored as its integer
            // value.
            return _sqLiteRepository.ExecuteNonQueryAsync($"INSERT INTO {TableName} ({Fields}) VALUES (@Id," +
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
                    RequestedAmount = model.RequestedAmount.ToString(culture),
                    AcceptedAmount = model.AcceptedAmount.ToString(culture),
                    TransactionStatus = $"{model.TransactionStatus}",
                    Message = $"{model.Message}",
                    model.CreatedAt,
                    model.UpdatedAt
                });
        }
    }
}
