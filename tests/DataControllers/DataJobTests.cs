/*
 * Tests the data controllers against a real SQLite file. Each test gets its own file, built from
 * schema.sql in the constructor and deleted in Dispose. Each test writes through a controller or
 * the repository, then reads the rows back, either raw as dynamic rows or typed through a model.
 * Raw reads show what the database actually stores. Typed reads show what the type handlers
 * convert back.
 */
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
        /// <summary>
        /// A GUID in the file name gives each test instance its own database file, since xUnit
        /// builds a new class instance for every test.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), $"datajobs-{Guid.NewGuid():N}.db");
        private readonly SqLiteRepository _repository;

        public DataJobTests()
        {
            // Constructors cannot await, so GetResult runs the schema script to completion before
            // any test body starts; a failing script fails the test at construction.
            _repository = new SqLiteRepository(_path);
            _repository.ExecuteNonQueryAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"))).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs after each test and removes that test's database file.
        /// </summary>
        public void Dispose() => File.Delete(_path);

        [Fact]
        public async Task Money_status_replace_keeps_one_row_and_id_takes_latest_max_count_and_adds_the_count()
        {
            var controller = new MoneyStatusController(_repository);

            await controller.CreateOrUpdateMoneyStatus(new MoneyModel { Denomination = "EUR_50", Count = 3, MaxCount = 100 });
            var first = Assert.Single(await _repository.GetManyAsync<dynamic>("SELECT * FROM MoneyStatus"));
            // Same denomination again, with Count 2 and MaxCount 80. The stored 3 plus 2 gives 5,
            // and MaxCount takes the newer 80 rather than a sum.
            await controller.CreateOrUpdateMoneyStatus(new MoneyModel { Denomination = "EUR_50", Count = 2, MaxCount = 80 });
            var second = Assert.Single(await _repository.GetManyAsync<dynamic>("SELECT * FROM MoneyStatus"));

            // First call: no row yet, so the count starts at 0; the Id comes from the rowid.
            Assert.Equal(3L, (long)first.Count);
            Assert.NotNull(first.CreatedAt);
            // Second call: 3 + 2; REPLACE reuses the stored Id.
            Assert.Equal((long)first.Id, (long)second.Id);
            Assert.Equal(5L, (long)second.Count);
            Assert.Equal(80L, (long)second.MaxCount);

            // Reading through the controller maps the single row back to a model whose integer
            // Count and MaxCount match the raw 5 and 80.
            var status = Assert.Single(await controller.GetMoneyStatus());
            Assert.Equal("EUR_50", status.Denomination);
            Assert.Equal(80, status.MaxCount);
            Assert.Equal(5, status.Count);
        }

        [Fact]
        public async Task Transaction_row_holds_guid_text_type_id_amounts_status_message_and_dates_whatever_the_callers_culture()
        {
            var id = Guid.NewGuid();
            var created = new DateTime(2024, 5, 13, 10, 0, 0, DateTimeKind.Utc);
            var transaction = new TransactionSqlModel
            {
                Id = id, TransactionTypeId = TransactionType.MoneyAcception, RequestedAmount = 20m, AcceptedAmount = 12.50m,
                TransactionStatus = "Completed", Message = "paid", CreatedAt = created, UpdatedAt = created,
            };
            // The caller's culture is saved so that the finally block restores it even if
            // CreateTransaction throws; otherwise later code on this thread would keep running
            // under de-DE.
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // A decimal comma would make "12,50" text; the controller formats the amounts with en-GB.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("de-DE");
                await new TransactionDataController(_repository).CreateTransaction(transaction);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // A second insert of the same id fails, and the caller sees it.
            await Assert.ThrowsAnyAsync<Exception>(() => new TransactionDataController(_repository).CreateTransaction(transaction));
            // Exactly one row remains, so the failed second insert added nothing.
            var row = Assert.Single(await _repository.GetManyAsync<dynamic>("SELECT * FROM _Transaction"));
            Assert.Equal(id.ToString(), (string)row.Id);
            // The enum is stored as its number, and the test expects 2 for MoneyAcception.
            Assert.Equal(2L, (long)row.TransactionTypeId);
            // Converting with the invariant culture reads the amount whether the column comes back
            // as a number or as text with a decimal point; 12.50 reads as 12.5.
            Assert.Equal(20.0, Convert.ToDouble(row.RequestedAmount, CultureInfo.InvariantCulture));
            Assert.Equal(12.5, Convert.ToDouble(row.AcceptedAmount, CultureInfo.InvariantCulture));
            Assert.Equal("Completed", (string)row.TransactionStatus);
            Assert.Equal("paid", (string)row.Message);
            // CreatedAt is read through the typed model so the DateTime handler converts the
            // stored value back; it must equal the UTC value that went in.
            Assert.Equal(created, (await _repository.GetOneAsync<TransactionSqlModel>("SELECT CreatedAt FROM _Transaction")).CreatedAt);
        }

        [Fact]
        public async Task Transaction_detail_row_holds_denomination_count_and_the_transaction_guid()
        {
            var transaction = Guid.NewGuid();

            // TransactionId is set to 7, yet the row's TransactionId column is expected to hold
            // the GUID text from TransactionGuidId. The count lands in the _Count column.
            await new TransactionDetailtsDataController(_repository).CreateTransactionDetail(new TransactionDetailSqlModel
            {
                Denomination = "EUR_20", Count = 4, TransactionId = 7, TransactionGuidId = transaction,
            });

            var row = Assert.Single(await _repository.GetManyAsync<dynamic>("SELECT * FROM TransactionDetails"));
            Assert.Equal("EUR_20", (string)row.Denomination);
            Assert.Equal(4L, (long)row._Count);
            Assert.Equal(transaction.ToString(), (string)row.TransactionId);
        }

        [Fact]
        public async Task Type_handlers_round_trip_datetime_as_seconds_since_1970_guid_and_null_guid()
        {
            // One day and 30 seconds after the epoch, so 86400 + 30 = 86430 seconds, the REAL
            // expected in the raw row.
            var at = new DateTime(1970, 1, 2, 0, 0, 30, DateTimeKind.Utc);
            var guid = Guid.NewGuid();
            const string insert = "INSERT INTO Scratch (At, G, N) VALUES (@At, @G, @N)";
            await _repository.ExecuteNonQueryAsync("CREATE TABLE Scratch (Id INTEGER PRIMARY KEY, At REAL, G TEXT, N TEXT)");
            // Dapper binds a null Guid? as NULL without calling GuidNullTypeHandler.SetValue, so the
            // handler's "" for null is written here as text to check that it also reads back as null.
            await _repository.ExecuteNonQueryAsync(insert, new { At = at, G = guid, N = (Guid?)null });
            await _repository.ExecuteNonQueryAsync(insert, new { At = at, G = guid, N = "" });

            // typeof(N) shows SQLite's storage class per row: the bound null stays null, and the
            // empty string stays text.
            var raw = (await _repository.GetManyAsync<dynamic>("SELECT At, G, typeof(N) AS NType FROM Scratch ORDER BY Id")).ToList();
            Assert.Equal(86430.0, (double)raw[0].At);
            Assert.Equal(guid.ToString(), (string)raw[0].G);
            Assert.Equal(new[] { "null", "text" }, raw.Select(r => (string)r.NType));

            // Reading through ScratchRow applies the handlers. Both rows give back the same UTC
            // time and GUID, and both N values come back null, the second one from the empty text.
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

        /// <summary>
        /// Target for the typed read; its property names match the selected columns so that Dapper
        /// maps At, G and N.
        /// </summary>
        public class ScratchRow
        {
            public DateTime At { get; set; }
            public Guid G { get; set; }
            public Guid? N { get; set; }
        }
    }
}
