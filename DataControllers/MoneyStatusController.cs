/*
 * Reads all per-denomination cash counts from the MoneyStatus SQLite table and upserts one
 * denomination at a time, with every statement run through the injected repository.
 */
using Dapper;
using Mint.Hardware.CashRecycler.CpiBNR.Repositories;
using Mint.Hardware.CashRecycler.Entities.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Mint.Hardware.CashRecycler.CpiBNR.DataControllers
{
    public class MoneyStatusController
    {
        private const string TableName = "MoneyStatus";
        private const string Fields = "Id, Denomination, Count, MaxCount, CreatedAt, UpdatedAt";

        private readonly ISqLiteRepository _sqLiteRepository;

        public MoneyStatusController(ISqLiteRepository sqLiteRepository)
        {
            _sqLiteRepository = sqLiteRepository;
        }

        public Task<IEnumerable<MoneyModel>> GetMoneyStatus()
        {
          // Returns every row with all columns, with no filter or ordering, so an empty table
          // yields an empty sequence.
          return _sqLiteRepository.GetManyAsync<MoneyModel>($"SELECT * FROM MoneyStatus");
        }

        /// <summary>
        /// The passed Count is added to the stored count rather than replacing it: a stored 5 and a
        /// Count of 3 give 8. MaxCount is overwritten, and UpdatedAt is always the local current
        /// time.
        /// </summary>
        public Task CreateOrUpdateMoneyStatus(MoneyModel moneyModel)
        {
            // Id, Count and CreatedAt are taken from the existing row so REPLACE keeps them; for a
            // new denomination the Id comes from the rowid, Count starts at 0 and CreatedAt is now.
            return _sqLiteRepository.ExecuteNonQueryAsync($"INSERT OR REPLACE INTO MoneyStatus (Id, Denomination, Count, MaxCount, CreatedAt, UpdatedAt) " +
                $"VALUES(" + $"(SELECT Id From MoneyStatus WHERE Denomination = @Denomination)," +
                $"@Denomination," +
                $"IFNULL((SELECT Count From {TableName} WHERE Denomination = @Denomination), 0) + @Count," +
                $"@MaxCount," +
                $"IFNULL((SELECT CreatedAt FROM MoneyStatus WHERE Denomination = @Denomination), @UpdatedAt)," +
                $"@UpdatedAt)",
                new { moneyModel.Denomination, moneyModel.Count, moneyModel.MaxCount, UpdatedAt = DateTime.Now });
        }
    }
}
