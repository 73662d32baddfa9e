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
          return _sqLiteRepository.GetManyAsync<MoneyModel>($"SELECT * FROM MoneyStatus");
        }

        /// <summary>
        /// Count is added to the stored count for this denomination, not assigned.
        /// </summary>
        public Task CreateOrUpdateMoneyStatus(MoneyModel moneyModel)
        {
            // Id and CreatedAt are copied from the existing row so REPLACE keeps them; for a new
            // denomination they are null, and the summed Count is null too because null plus a
            // number is null.
            return _sqLiteRepository.ExecuteNonQueryAsync($"INSERT OR REPLACE INTO MoneyStatus (Id, Denomination, Count, MaxCount, CreatedAt, UpdatedAt) " +
                $"VALUES(" + $"(SELECT Id From MoneyStatus WHERE Denomination = @Denomination)," +
                $"@Denomination," +
                $"(SELECT Count From {TableName} WHERE Denomination = @Denomination) + @Count," +
                $"@MaxCount," +
                $"(SELECT CreatedAt FROM MoneyStatus WHERE Denomination = @Denomination)," +
                $"@UpdatedAt)",
                new { moneyModel.Denomination, moneyModel.Count, moneyModel.MaxCount, UpdatedAt = DateTime.Now });
        }
    }
}
