// Plays the kiosk host's part: creates CpiBNR from environment settings, prints every Actions
// callback and runs one job per command (from the arguments, else from standard input).
using System.Globalization;
using Microsoft.Extensions.Logging;
using Mint.Hardware.CashRecycler.CpiBNR;
using Mint.Hardware.CashRecycler.CpiBNR.DataControllers;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Mint.Hardware.CashRecycler.CpiBNR.Repositories;
using Mint.Hardware.CashRecycler.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Interfaces;
using Mint.Hardware.CashRecycler.Entities.Models;
using Newtonsoft.Json;
using TransactionType = Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums.TransactionType;

// Invariant culture makes parsed and printed numbers use '.'; this setting covers threads created
// later, and the next line covers this thread.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
// Returns the environment value when it is set and non-empty, otherwise the fallback; e.g.
// multiplier left unset gives "100".
string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
// Enums are written by name, not by number.
string Json(object o) => JsonConvert.SerializeObject(o, new Newtonsoft.Json.Converters.StringEnumConverter());
// Strings are printed as they are and other objects as JSON; a null object prints only the label.
void Print(string what, object o = null) => Console.WriteLine(o == null ? what : $"{what} {(o is string s ? s : Json(o))}");

// bool.Parse, byte.Parse and int.Parse throw FormatException on a malformed setting, which stops
// the program before any command runs.
ICashRecycler recycler = new CpiBNR(
    bool.Parse(Setting("useCoinRecycler", "true")),
    Setting("cr6000PortName", "/tmp/cp6000"),
    Setting("cr6000CoinConfiguration", ""),
    byte.Parse(Setting("cr6000DeviceNumber", "2")),
    int.Parse(Setting("bnrDispenseAlgorithm", "6041")),
    Setting("bnrDeviceSerialNr", ""),
    Setting("currencyCode", "UAH"),
    int.Parse(Setting("multiplier", "100")),
    int.Parse(Setting("maxChange", "500")),
    int.Parse(Setting("minFloatLevel", "10")),
    bool.Parse(Setting("useLoader", "false")));
// Enum.Parse is case-sensitive here, so the value must match a LogLevel name exactly; the default
// "None" turns logging off.
var logLevel = Enum.Parse<LogLevel>(Setting("logLevel", "None"));
// Every log level goes to standard error, which leaves standard output for the command results and
// callback prints.
recycler.Logger = LoggerFactory.Create(b => b.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace).SetMinimumLevel(logLevel)).CreateLogger("CpiBNR");
// Prints the concrete response type first, because the callback only receives the interface.
recycler.Actions.OnResponse = r => Print($"[OnResponse] {r.GetType().Name}", r);
recycler.Actions.OnTransportError = () => Print("[OnTransportError]");
recycler.Actions.OnIncorrectState = () => Print("[OnIncorrectState]");
recycler.Actions.OnPaymentStart = (device, state) => Print($"[OnPaymentStart] {device} {state}");
recycler.Actions.OnPaymentFinish = state => Print($"[OnPaymentFinish] {state}");
recycler.Actions.OnStatus = status => Print("[OnStatus]", status);
recycler.Actions.OnOpenCustomWindow = window => Print("[OnOpenCustomWindow]", window);
recycler.Actions.BeginProcessingEnteredMoney = () => Print("[BeginProcessingEnteredMoney]");
recycler.Actions.EndProcessingEnteredMoney = () => Print("[EndProcessingEnteredMoney]");

// Assigned by db-create; the database commands after it use whichever repository it created last.
SqLiteRepository repository = null;
// Commands are split on spaces, so underscores in a[1] become spaces; e.g. "collect-item 1_UAH 3 1
// Coin" gives the denomination "1 UAH".
MoneyModel Model(string[] a) => new MoneyModel { Denomination = a[1].Replace('_', ' '), Count = int.Parse(a[2]), Value = decimal.Parse(a[3]), MoneyType = Enum.Parse<MoneyType>(a[4]) };

object Run(string[] a)
{
    // A missing argument throws IndexOutOfRangeException; the loop below catches it and prints it
    // for that command.
    switch (a[0])
    {
        case "init": return recycler.Init();
        // .Result blocks until the task ends and wraps any failure in an AggregateException, which
        // the loop unwraps.
        case "test": return recycler.TestDevice().Result;
        case "device-status": return recycler.GetDeviceStatus().Result;
        case "info": return recycler.GetInfo().Result;
        case "pay": recycler.ProceedPay(decimal.Parse(a[1])); return "started";
        case "cancel": return recycler.CancelProceedPay().Result;
        case "end": recycler.EndTransaction().Wait(); return "done";
        case "payout": recycler.Payout(decimal.Parse(a[1])); return "done";
        case "denominate": recycler.Denominate(int.Parse(a[1])); return "done";
        case "collect-start": recycler.StartMoneyCollection(); return "started";
        case "collect": return recycler.MoneyCollection(bool.Parse(a[1])).Result;
        case "collect-item": return recycler.MoneyCollection(Model(a)).Result;
        case "reset-cashbox": recycler.ResetCashBoxContent(Model(a)); return "done";
        case "collect-finish": return recycler.FinishMoneyCollection().Result;
        case "upload":
            // The token cancels itself after a[1] seconds, e.g. "upload 30"; the source is
            // disposed once the result has arrived.
            using (var uploading = new CancellationTokenSource(TimeSpan.FromSeconds(double.Parse(a[1]))))
                return recycler.MoneyUploading(uploading.Token).Result;
        case "status": return recycler.GetMoneyStatus().Result;
        case "change": return recycler.CheckChangePossibility().Result;
        case "minimal": recycler.CountMinimalNominals(); return "done";
        case "reset": recycler.ResetDevice().Wait(); return "done";
        case "errors": return recycler.GetDeviceErrors().Result;
        case "close": return recycler.Close().Result;
        // Pauses the command sequence on this thread; e.g. "wait 2.5" sleeps for 2.5 seconds.
        case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(a[1]))); return "done";
        case "db-create":
            repository = new SqLiteRepository(a[1]);
            // schema.sql is read from the directory of the running program, not the working
            // directory.
            return repository.ExecuteNonQueryAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"))).Result;
        case "money-status-set":
            // Only Denomination, Count and MaxCount are set; Value and MoneyType keep their
            // defaults.
            new MoneyStatusController(repository).CreateOrUpdateMoneyStatus(new MoneyModel { Denomination = a[1], Count = int.Parse(a[2]), MaxCount = int.Parse(a[3]) }).Wait();
            return "done";
        case "money-status": return new MoneyStatusController(repository).GetMoneyStatus().Result;
        case "transaction-add":
            new TransactionDataController(repository).CreateTransaction(new TransactionSqlModel
            {
                Id = Guid.Parse(a[1]), TransactionTypeId = Enum.Parse<TransactionType>(a[2]), RequestedAmount = decimal.Parse(a[3]),
                AcceptedAmount = decimal.Parse(a[4]), TransactionStatus = a[5], Message = a[6], CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now
            }).Wait();
            return "done";
        case "detail-add":
            new TransactionDetailtsDataController(repository).CreateTransactionDetail(new TransactionDetailSqlModel
            {
                TransactionGuidId = Guid.Parse(a[1]), Denomination = a[2], Count = int.Parse(a[3]), CreatedAt = DateTime.Now
            }).Wait();
            return "done";
        // Rows come back as dynamic objects and are printed as JSON.
        case "transactions": return repository.GetManyAsync<dynamic>("SELECT * FROM _Transaction").Result;
        // The transaction id is passed as the @TransactionId parameter, not pasted into the SQL.
        case "details": return repository.GetManyAsync<dynamic>("SELECT * FROM TransactionDetails WHERE TransactionId = @TransactionId", new { TransactionId = a[1] }).Result;
        // An unknown command is returned as text, so it is printed like a result rather than as a
        // failure.
        default: return $"unknown command {a[0]}";
    }
}

// Arguments are commands, each followed by its own arguments; standard input holds one command a line.
var arity = new Dictionary<string, int>
{
    ["pay"] = 1, ["payout"] = 1, ["denominate"] = 1, ["collect"] = 1, ["collect-item"] = 4, ["reset-cashbox"] = 4, ["upload"] = 1,
    ["wait"] = 1, ["db-create"] = 1, ["money-status-set"] = 3, ["transaction-add"] = 6, ["detail-add"] = 3, ["details"] = 1,
};
var lines = new List<string>();
// Each command word consumes itself plus its arity, and words not in the table take none; e.g.
// "pay 150 status" gives "pay 150" and "status". Take stops at the end of args, so a short command
// fails later in Run.
for (var i = 0; i < args.Length; i += 1 + arity.GetValueOrDefault(args[i]))
    lines.Add(string.Join(' ', args.Skip(i).Take(1 + arity.GetValueOrDefault(args[i]))));
// Standard input is read only when there are no arguments.
if (args.Length == 0)
    lines.AddRange(Console.In.ReadToEnd().Split('\n'));
foreach (var line in lines)
{
    var command = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines with only spaces are skipped.
    if (command.Length == 0)
        continue;
    Print($"> {string.Join(' ', command)}");
    try
    {
        // A null result prints "null" instead of the label alone.
        Print($"< {command[0]}", Run(command) ?? "null");
    }
    catch (Exception ex)
    {
        // GetBaseException shows the innermost message behind .Result or .Wait; a failed command
        // does not stop the ones after it.
        Print($"< {command[0]} failed: {ex.GetBaseException().Message}");
    }
}
