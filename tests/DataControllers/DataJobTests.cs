using System.Globalization;
using Mint.Hardware.CashRecycler.CpiBNR.DataControllers;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Mint.Hardware.CashRecycler.CpiBNR.Repositories;
using Mint.Hardware.CashRecycler.Entities.Models;
using Xunit;

namespace Mint.Hardware.CashRecycler.CpiBNR.Tests
{
    /// <summary>
    /// The data jobs through their controllers, each on a fresh temporary database made from
    /// schema.sql the way the example host's db-create does it.
    /// </summary>
    public class DataJobTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), $"datajobs-{Guid.NewGuid():N}.db");
        private readonly SqLiteRepository _repository;

        public DataJobTests()
        {
            _repository = new SqLiteRepository(_path);
            _repository.ExecuteNonQueryAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"))).GetAwaiter().GetResult();
        }

        public void Dispose() => File.Delete(_path);

        [Fact]
        public async Task Money_status_replace_keeps_one_row_and_id_takes_latest_max_count_but_stores_a_null_count()
        {
            var controller = new MoneyStatusController(_repository);

            await controller.CreateOrUpdateMoneyStatus(new MoneyModel { Denomination = "EUR_50", Count = 3, MaxCount = 100 });
            var first = Assert.Single(await _repository.GetManyAsync<dynamic>("SELECT * FROM MoneyStatus"));
            await controller.CreateOrUpdateMoneyStatus(new MoneyModel { Denomination = "EUR_50", Count = 2, MaxCount = 80 });
            var second = Assert.Single(await _repository.GetManyAsync<dynamic>("SELECT * FROM MoneyStatus"));

            // First call: (SELECT Count ...) finds no row, NULL + 3 is NULL; the Id comes from the rowid.
            Assert.Null(first.Count);
            Assert.Null(first.CreatedAt);
            // Second call: NULL + 2 is still NULL; REPLACE reuses the stored Id.
            Assert.Equal((long)first.Id, (long)second.Id);
            Assert.Null(second.Count);
            Assert.Equal(80L, (long)second.MaxCount);

            var status = Assert.Single(await controller.GetMoneyStatus());
            Assert.Equal("EUR_50", status.Denomination);
            Assert.Equal(80, status.MaxCount);
            Assert.Equal(0, status.Count);
        }

        [Fact]
        public async Task Transaction_row_holds_guid_text_type_id_amounts_status_and_message_whatever_the_callers_culture()
        {
            var id = Guid.NewGuid();
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // A decimal comma would make "12,50" text; the controller switches to en-GB first.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("de-DE");
                new TransactionDataController(_repository).CreateTransaction(new TransactionSqlModel
                {
                    Id = id, TransactionTypeId = TransactionType.MoneyAcception, RequestedAmount = 20m, AcceptedAmount = 12.50m,
                    TransactionStatus = "Completed", Message = "paid", CreatedAt = new DateTime(2024, 5, 13, 10, 0, 0),
                });
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            var row = await PollSingleAsync("SELECT * FROM _Transaction");
            Assert.Equal(id.ToString(), (string)row.Id);
            Assert.Equal(2L, (long)row.TransactionTypeId);
            Assert.Equal(20.0, Convert.ToDouble(row.RequestedAmount, CultureInfo.InvariantCulture));
            Assert.Equal(12.5, Convert.ToDouble(row.AcceptedAmount, CultureInfo.InvariantCulture));
            Assert.Equal("Completed", (string)row.TransactionStatus);
            Assert.Equal("paid", (string)row.Message);
            Assert.Equal("13/05/2024 10:00:00", (string)row.CreatedAt);
        }

        [Fact]
        public async Task Transaction_detail_row_holds_denomination_count_and_the_transaction_guid()
        {
            var transaction = Guid.NewGuid();

            new TransactionDetailtsDataController(_repository).CreateTransactionDetail(new TransactionDetailSqlModel
            {
                Denomination = "EUR_20", Count = 4, TransactionId = 7, TransactionGuidId = transaction,
            });

            var row = await PollSingleAsync("SELECT * FROM TransactionDetails");
            Assert.Equal("EUR_20", (string)row.Denomination);
            Assert.Equal(4L, (long)row._Count);
            Assert.Equal(transaction.ToString(), (string)row.TransactionId);
        }

        [Fact]
        public async Task Type_handlers_round_trip_datetime_as_seconds_since_1970_guid_and_null_guid()
        {
            var at = new DateTime(1970, 1, 2, 0, 0, 30, DateTimeKind.Utc);
            var guid = Guid.NewGuid();
            const string insert = "INSERT INTO Scratch (At, G, N) VALUES (@At, @G, @N)";
            await _repository.ExecuteNonQueryAsync("CREATE TABLE Scratch (Id INTEGER PRIMARY KEY, At REAL, G TEXT, N TEXT)");
            // Dapper binds a null Guid? as NULL without calling GuidNullTypeHandler.SetValue, so the
            // handler's "" for null is written here as text to check that it also reads back as null.
            await _repository.ExecuteNonQueryAsync(insert, new { At = at, G = guid, N = (Guid?)null });
            await _repository.ExecuteNonQueryAsync(insert, new { At = at, G = guid, N = "" });

            var raw = (await _repository.GetManyAsync<dynamic>("SELECT At, G, typeof(N) AS NType FROM Scratch ORDER BY Id")).ToList();
            Assert.Equal(86430.0, (double)raw[0].At);
            Assert.Equal(guid.ToString(), (string)raw[0].G);
            Assert.Equal(new[] { "null", "text" }, raw.Select(r => (string)r.NType));

            var rows = await _repository.GetManyAsync<ScratchRow>("SELECT At, G, N FROM Scratch ORDER BY Id");
            Assert.Equal(2, rows.Count());
            Assert.All(rows, row =>
            {
                Assert.Equal(at, row.At);
                Assert.Equal(DateTimeKind.Utc, row.At.Kind);
                Assert.Equal(guid, row.G);
                Assert.Null(row.N);
            });
        }

        public class ScratchRow
        {
            public DateTime At { get; set; }
            public Guid G { get; set; }
            public Guid? N { get; set; }
        }

        /// <summary>Waits up to 2 s for a fire-and-forget insert, then expects exactly one row.</summary>
        private async Task<dynamic> PollSingleAsync(string sql)
        {
            for (var until = DateTime.UtcNow.AddSeconds(2); ; await Task.Delay(20))
            {
                var rows = (await _repository.GetManyAsync<dynamic>(sql)).ToList();
                if (rows.Count > 0 || DateTime.UtcNow > until)
                    return Assert.Single(rows);
            }
        }
    }
}
