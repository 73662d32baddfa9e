// Stand-in for the BNR device's SDK (Mei.Bnr) that simulates one banknote recycler; not the vendor's code.
// This file: Bnr, the handle to the one simulated device per process. Settings come from environment variables (README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mei.Bnr.CashUnit;

namespace Mei.Bnr
{
    /// <summary>
    /// Every instance shares one device: recyclers (one per note value, with a Full threshold), a cashbox, a loader
    /// "LO1", the escrow of the open cash-in, notes dispensed but not yet presented, and notes at the bezel. A command
    /// changes the state at once and returns a fresh id; the completion event for that id follows about 50 ms later
    /// from the dispatcher thread, in command order. Only CashIn waits: for the next note in BNR_NOTES, or for Cancel.
    /// </summary>
    public class Bnr
    {
        public static event OperationCompletedEventHandler OperationCompletedEvent;
#pragma warning disable CS0067 // the simulated device reports no status changes on normal transitions
        public static event StatusOccuredEventHandler StatusOccuredEvent;
        public static event IntermediateOccuredEventHandler IntermediateOccuredEvent;
#pragma warning restore CS0067

        private const int CompletionDelayMs = 50;
        private const int LoaderNoteValue = 5000;

        private sealed class Recycler
        {
            public int UnitId, Value, Count, Full;
            public string Name;
            public bool Locked;
        }

        private static readonly object Gate = new object();
        private static readonly BlockingCollection<(DateTime Due, int Id, OperationId Operation, BnrXfsErrorCode Result, object Data)> Completions =
            new BlockingCollection<(DateTime, int, OperationId, BnrXfsErrorCode, object)>();
        private static readonly List<Recycler> Recyclers = new List<Recycler>();
        private static readonly SortedDictionary<int, int> CashboxNotes = new SortedDictionary<int, int>();
        private static readonly List<int> Escrow = new List<int>();
        private static readonly List<int> Stacked = new List<int>();
        private static readonly List<int> Bezel = new List<int>();
        private static bool _created;
        private static string _currency;
        private static int _floatLevel, _escrowCapacity, _cashboxCapacity;
        private static int _lastId, _currentOperationId, _pendingCashInId, _bezelGeneration, _loaderCount;
        private static TransactionType _transaction = TransactionType.None;
        private static OperationId _currentOperation = OperationId.None;

        /// <summary>The first instance creates the device from the settings; a malformed setting throws ArgumentException.</summary>
        public Bnr()
        {
            lock (Gate)
            {
                if (_created)
                    return;
                List<(int Value, int Count)> content = Pairs("BNR_CONTENT", "1000:10,2000:10,5000:10,10000:10,20000:5");
                List<(int Value, int Count)> cashbox = Pairs("BNR_CASHBOX", "");
                if (content.Select(c => c.Value).Distinct().Count() != content.Count)
                    throw new ArgumentException("BNR_CONTENT: a note value is listed twice");
                _currency = Setting("BNR_CURRENCY", "UAH");
                _floatLevel = Number("BNR_FLOAT", 5);
                _escrowCapacity = Number("BNR_ESCROW_CAPACITY", 20);
                _cashboxCapacity = Number("BNR_CASHBOX_CAPACITY", 600);
                int full = Number("BNR_RECYCLER_FULL", 60);
                foreach ((int value, int count) in content)
                {
                    int unitId = Recyclers.Count + 3;
                    Recyclers.Add(new Recycler { UnitId = unitId, Name = "RE" + unitId, Value = value, Count = count, Full = full });
                    CashboxNotes[value] = 0;
                }
                foreach ((int value, int count) in cashbox)
                    AddToCashbox(value, count);
                new Thread(Dispatch) { IsBackground = true, Name = "Mei.Bnr completions" }.Start();
                _created = true;
            }
        }

        // ---- state, read as fresh snapshots (no back references, nothing throws) ----

        /// <summary>Healthy (OnLine) unless BNR_STATUS names another DeviceStatus; Reset and Reboot clear BNR_STATUS.</summary>
        public Status Status
        {
            get
            {
                string text = Setting("BNR_STATUS", null);
                DeviceStatus status = text != null && Enum.TryParse(text, true, out DeviceStatus parsed) && Enum.IsDefined(parsed) ? parsed : DeviceStatus.OnLine;
                return new Status { DeviceStatus = status, SafeDoorStatus = SafeDoorStatus.Closed, DispenserStatus = DispenserStatus.Ok };
            }
        }

        public TransactionStatus TransactionStatus => Locked(() =>
            new TransactionStatus { CurrentTransaction = _transaction, CashAtBezel = Bezel.Count > 0, CurrentOperation = _currentOperation });

        public Mei.Bnr.CashUnit.CashUnit CashUnit => Locked(() =>
        {
            var result = new Mei.Bnr.CashUnit.CashUnit();
            PhysicalCashUnit cashbox = Physical(1, "CB", CashboxNotes.Values.Sum(), _cashboxCapacity, false);
            PhysicalCashUnit loader = Physical(2, "LO1", _loaderCount, 100, false);
            result.PhysicalCashUnits.Add(cashbox);
            result.PhysicalCashUnits.Add(loader);
            foreach (Recycler recycler in Recyclers)
            {
                PhysicalCashUnit physical = Physical(recycler.UnitId, recycler.Name, recycler.Count, recycler.Full, recycler.Locked);
                result.PhysicalCashUnits.Add(physical);
                result.LogicalCashUnits.Add(Logical(physical, recycler.Value, CashUnitKind.Recycler, recycler.Count));
            }
            foreach (KeyValuePair<int, int> notes in CashboxNotes)
                result.LogicalCashUnits.Add(Logical(cashbox, notes.Key, CashUnitKind.CashBox, notes.Value));
            result.LogicalCashUnits.Add(Logical(loader, LoaderNoteValue, CashUnitKind.Loader, _loaderCount));
            return result;
        });

        public Mei.Bnr.Module.Cashbox.Cashbox Cashbox => Locked(() => new Mei.Bnr.Module.Cashbox.Cashbox
        {
            Status = new Mei.Bnr.Module.Cashbox.Status { BillStorageStatus = Fill(CashboxNotes.Values.Sum(), _cashboxCapacity) },
        });

        /// <summary>All modules healthy; the Bundler's BillStorageStatus is the escrow's fill state.</summary>
        public SystemStatusOverview SystemStatusOverview => Locked(() =>
        {
            var modules = new List<Mei.Bnr.Module.StatusOverview>
            {
                new Mei.Bnr.Module.MainModule.StatusOverview { Id = "MainModule" },
                new Mei.Bnr.Module.Bundler.StatusOverview { Id = "Bundler", BillStorageStatus = Fill(Escrow.Count, _escrowCapacity) },
                new Mei.Bnr.Module.Cashbox.StatusOverview { Id = "CB" },
                new Mei.Bnr.Module.Loader.StatusOverview { Id = "LO1" },
                new Mei.Bnr.Module.Spine.StatusOverview { Id = "Spine" },
            };
            modules.AddRange(Recyclers.Select(r => new Mei.Bnr.Module.Recycler.StatusOverview { Id = r.Name }));
            return new SystemStatusOverview { SystemStatus = new SystemStatus(), ModuleStatusOverviews = modules };
        });

        public SystemConfiguration SystemConfiguration =>
            new SystemConfiguration { BnrType = "BNR (simulated by the Mei.Bnr stand-in)", CashboxCapacity = _cashboxCapacity };

        // ---- commands without completion ----

        public void Open() { }

        public void OpenWithSerialNr(string serialNr) { }

        public void Close() { }

        public void ResetUsbDevice() { }

        public void KillUsbAndReload() { }

        /// <summary>Ends a waiting CashIn with result Cancel; an open cash-in stays open. Never throws.</summary>
        public void Cancel() => Locked(CancelPendingCashIn);

        public void Reboot() => Locked(Restart);

        public void SetLoaderCuContent(string physicalCashUnitName, uint count)
        {
            if (!string.Equals(physicalCashUnitName, "LO1", StringComparison.OrdinalIgnoreCase))
                throw new BnrXfsException(BnrXfsErrorCode.InvalidCashUnit);
            Locked(() => _loaderCount = (int)Math.Min(count, int.MaxValue));
        }

        /// <summary>Applies the recyclers' Locked flags; a locked recycler neither takes nor gives notes.</summary>
        public void UpdateCashUnit(Mei.Bnr.CashUnit.CashUnit cashUnit) => Locked(() =>
        {
            foreach (PhysicalCashUnit unit in cashUnit?.PhysicalCashUnits ?? new List<PhysicalCashUnit>())
            {
                Recycler recycler = Recyclers.FirstOrDefault(r => r.Name == unit?.Name);
                if (recycler != null)
                    recycler.Locked = unit.Locked;
            }
        });

        public void ResetCashboxCuContent(bool resetDepositCounters) => Locked(() =>
        {
            foreach (int value in CashboxNotes.Keys.ToList())
                CashboxNotes[value] = 0;
        });

        // ---- commands with an id and one completion ----

        public int Reset() => Command(OperationId.Reset, id =>
        {
            Restart();
            return (BnrXfsErrorCode.Ok, null);
        });

        /// <summary>Opens a cash-in, or keeps the open one (and its escrow).</summary>
        public int CashInStart() => Command(OperationId.CashInStart, id =>
        {
            _transaction = TransactionType.CashIn;
            return (BnrXfsErrorCode.Ok, null);
        });

        /// <summary>Waits for the next note of BNR_NOTES and takes it into the escrow; the completion carries that note.</summary>
        public int CashIn() => Command(OperationId.CashIn, id =>
        {
            if (_transaction != TransactionType.CashIn)
                return (BnrXfsErrorCode.NoActiveCashIn, null);
            if (_pendingCashInId != 0)
                return (BnrXfsErrorCode.Busy, null);
            if (Escrow.Count >= _escrowCapacity)
                return (BnrXfsErrorCode.CashUnitFull, null);
            _pendingCashInId = id;
            new Thread(() => AwaitNote(id)) { IsBackground = true, Name = "Mei.Bnr cash-in " + id }.Start();
            return (null, null);
        });

        /// <summary>Stores each escrow note in the recycler of its value (the cashbox if there is none, or it is full or locked).</summary>
        public int CashInEnd() => Command(OperationId.CashInEnd, id =>
        {
            CancelPendingCashIn();
            if (_transaction != TransactionType.CashIn)
                return (BnrXfsErrorCode.NoActiveCashIn, null);
            XfsCashOrder stored = Order(Escrow);
            StoreEscrow();
            _transaction = TransactionType.None;
            return (BnrXfsErrorCode.Ok, stored);
        });

        /// <summary>Hands the escrow back at the bezel; the cash-in stays open until CashInEnd.</summary>
        public int CashInRollback() => Command(OperationId.CashInRollback, id =>
        {
            CancelPendingCashIn();
            if (Escrow.Count == 0)
                return (BnrXfsErrorCode.NoItems, null);
            XfsCashOrder returned = Order(Escrow);
            ToBezel(Escrow);
            return (BnrXfsErrorCode.Ok, returned);
        });

        /// <summary>Only checks that the recyclers can make the amount (minor units); any currency and algorithm.</summary>
        public int Denominate(int amount, string currencyCode, ChangeAlgorithm algorithm) => Command(OperationId.Denominate, id =>
        {
            List<int> notes = Plan(amount);
            return notes == null ? (BnrXfsErrorCode.NotDispensable, null) : (BnrXfsErrorCode.Ok, Order(notes));
        });

        /// <summary>Takes the notes for the amount out of the recyclers; Present hands them over.</summary>
        public int Dispense(int amount, string currencyCode, ChangeAlgorithm algorithm) => Command(OperationId.Dispense, id =>
        {
            List<int> notes = Plan(amount);
            if (notes == null)
                return (BnrXfsErrorCode.NotDispensable, null);
            foreach (int note in notes)
                Recyclers.First(r => r.Value == note).Count--;
            Stacked.AddRange(notes);
            return (BnrXfsErrorCode.Ok, Order(notes));
        });

        public int Present() => Command(OperationId.Present, id =>
        {
            if (Stacked.Count == 0)
                return (BnrXfsErrorCode.NoItems, null);
            XfsCashOrder presented = Order(Stacked);
            ToBezel(Stacked);
            return (BnrXfsErrorCode.Ok, presented);
        });

        /// <summary>Notes left at the bezel go to the cashbox.</summary>
        public int Retract() => Command(OperationId.Retract, id =>
        {
            XfsCashOrder retracted = Order(Bezel);
            foreach (int note in Bezel)
                AddToCashbox(note, 1);
            Bezel.Clear();
            _bezelGeneration++;
            return (BnrXfsErrorCode.Ok, retracted);
        });

        public int Reject() => Command(OperationId.Reject, id => (BnrXfsErrorCode.Ok, null));

        /// <summary>
        /// Moves a recycler's notes (with toFloat, those above BNR_FLOAT) to the cashbox; the completion always has Items.
        /// While a cash-in is open it throws "Xfs error CashInActive", as the driver expects.
        /// </summary>
        public int Empty(string physicalCashUnitName, bool toFloat)
        {
            lock (Gate)
            {
                if (_transaction == TransactionType.CashIn)
                    throw new BnrXfsException(BnrXfsErrorCode.CashInActive);
                return Command(OperationId.Empty, id =>
                {
                    Recycler recycler = Recyclers.FirstOrDefault(r => string.Equals(r.Name, physicalCashUnitName, StringComparison.OrdinalIgnoreCase));
                    if (recycler == null)
                        return (BnrXfsErrorCode.InvalidCashUnit, Order(new int[0]));
                    int moved = toFloat ? Math.Max(0, recycler.Count - _floatLevel) : recycler.Count;
                    recycler.Count -= moved;
                    AddToCashbox(recycler.Value, moved);
                    return (BnrXfsErrorCode.Ok, Order(Enumerable.Repeat(recycler.Value, moved)));
                });
            }
        }

        // ---- internals; all but Dispatch, AwaitNote and the settings run with Gate held ----

        private static T Locked<T>(Func<T> read)
        {
            lock (Gate)
            {
                return read();
            }
        }

        private static void Locked(Action change) => Locked(() =>
        {
            change();
            return 0;
        });

        /// <summary>Gives the command a new id and runs it; a null result means its completion comes later (CashIn).</summary>
        private static int Command(OperationId operation, Func<int, (BnrXfsErrorCode? Result, object Data)> run)
        {
            lock (Gate)
            {
                int id = Interlocked.Increment(ref _lastId);
                _currentOperation = operation;
                _currentOperationId = id;
                (BnrXfsErrorCode? result, object data) = run(id);
                if (result != null)
                    Complete(id, operation, result.Value, data);
                return id;
            }
        }

        private static void Complete(int id, OperationId operation, BnrXfsErrorCode result, object data)
        {
            Completions.Add((DateTime.UtcNow.AddMilliseconds(CompletionDelayMs), id, operation, result, data));
        }

        /// <summary>The dispatcher thread: raises each completion when due, to every handler, without holding Gate.</summary>
        private static void Dispatch()
        {
            foreach ((DateTime due, int id, OperationId operation, BnrXfsErrorCode result, object data) in Completions.GetConsumingEnumerable())
            {
                TimeSpan wait = due - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                lock (Gate)
                {
                    if (_currentOperationId == id)
                    {
                        _currentOperationId = _pendingCashInId;
                        _currentOperation = _pendingCashInId != 0 ? OperationId.CashIn : OperationId.None;
                    }
                }
                foreach (OperationCompletedEventHandler handler in OperationCompletedEvent?.GetInvocationList() ?? new Delegate[0])
                {
                    try
                    {
                        handler(id, operation, result, result, data);
                    }
                    catch (Exception)
                    {
                        // A subscriber's fault is not the device's: the other subscribers still hear.
                    }
                }
            }
        }

        /// <summary>A waiting CashIn's own thread: takes the first note of BNR_NOTES, BNR_NOTE_DELAY_MS after it shows.</summary>
        private static void AwaitNote(int id)
        {
            while (true)
            {
                lock (Gate)
                {
                    if (_pendingCashInId != id)
                        return;
                }
                if (NoteQueue().Count == 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                Thread.Sleep(Math.Max(0, Number("BNR_NOTE_DELAY_MS", 300)));
                lock (Gate)
                {
                    if (_pendingCashInId != id)
                        return;
                    int note = TakeNote();
                    if (note > 0)
                    {
                        _pendingCashInId = 0;
                        Escrow.Add(note);
                        Complete(id, OperationId.CashIn, BnrXfsErrorCode.Ok, Order(new[] { note }));
                        return;
                    }
                }
            }
        }

        private static void CancelPendingCashIn()
        {
            if (_pendingCashInId == 0)
                return;
            Complete(_pendingCashInId, OperationId.CashIn, BnrXfsErrorCode.Cancel, null);
            _pendingCashInId = 0;
        }

        /// <summary>Back to healthy and idle: an open cash-in ends with its notes stored, undelivered notes go to the cashbox.</summary>
        private static void Restart()
        {
            CancelPendingCashIn();
            if (_transaction == TransactionType.CashIn)
                StoreEscrow();
            _transaction = TransactionType.None;
            foreach (int note in Stacked)
                AddToCashbox(note, 1);
            Stacked.Clear();
            Environment.SetEnvironmentVariable("BNR_STATUS", null);
        }

        private static void StoreEscrow()
        {
            foreach (int note in Escrow)
            {
                Recycler recycler = Recyclers.FirstOrDefault(r => r.Value == note && !r.Locked && r.Count < r.Full);
                if (recycler != null)
                    recycler.Count++;
                else
                    AddToCashbox(note, 1);
            }
            Escrow.Clear();
        }

        /// <summary>Moves the notes to the bezel; the customer takes them BNR_TAKE_MS later (never, if negative).</summary>
        private static void ToBezel(List<int> notes)
        {
            Bezel.AddRange(notes);
            notes.Clear();
            int generation = ++_bezelGeneration;
            int takeMs = Number("BNR_TAKE_MS", 500);
            if (takeMs < 0)
                return;
            Task.Delay(takeMs).ContinueWith(_ =>
            {
                lock (Gate)
                {
                    if (_bezelGeneration == generation)
                        Bezel.Clear();
                }
            });
        }

        /// <summary>Largest note first, within the counts of the unlocked recyclers; null if the amount cannot be made.</summary>
        private static List<int> Plan(int amount)
        {
            var notes = new List<int>();
            int rest = amount;
            foreach (Recycler recycler in Recyclers.Where(r => !r.Locked).OrderByDescending(r => r.Value))
            {
                int count = Math.Min(recycler.Count, rest / recycler.Value);
                notes.AddRange(Enumerable.Repeat(recycler.Value, count));
                rest -= count * recycler.Value;
            }
            return amount > 0 && rest == 0 ? notes : null;
        }

        private static void AddToCashbox(int value, int count)
        {
            CashboxNotes[value] = (CashboxNotes.TryGetValue(value, out int current) ? current : 0) + count;
        }

        private static XfsCashOrder Order(IEnumerable<int> notes)
        {
            List<XfsDenominationItem> items = notes.GroupBy(n => n).OrderBy(g => g.Key)
                .Select(g => new XfsDenominationItem { Value = g.Key, Count = g.Count() }).ToList();
            return new XfsCashOrder
            {
                Denomination = new XfsDenomination { Amount = items.Sum(i => i.Value * i.Count), Items = items },
                Currency = new XfsCurrency { CurrencyCode = _currency },
            };
        }

        /// <summary>Full at capacity, Stuffed from 90 %.</summary>
        private static BillStorageStatus Fill(int count, int capacity)
        {
            if (count >= capacity)
                return BillStorageStatus.Full;
            return count * 10 >= capacity * 9 ? BillStorageStatus.Stuffed : BillStorageStatus.Ok;
        }

        private static PhysicalCashUnit Physical(int unitId, string name, int count, int full, bool locked)
        {
            return new PhysicalCashUnit
            {
                UnitId = unitId, Name = name, Count = count, Locked = locked,
                Status = PhysicalCashUnitStatus.Ok, Threshold = new Threshold { Full = full },
            };
        }

        private static LogicalCashUnit Logical(PhysicalCashUnit physical, int value, CashUnitKind kind, int count)
        {
            return new LogicalCashUnit
            {
                UnitId = physical.UnitId, PhysicalName = physical.Name, PhysicalCashUnit = physical, CuKind = kind, Count = count,
                CashType = new CashType { Value = value, CurrencyCode = _currency, Variant = "" },
            };
        }

        // ---- settings ----

        private static List<string> NoteQueue()
        {
            string text = Environment.GetEnvironmentVariable("BNR_NOTES") ?? "";
            return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        /// <summary>Takes the first entry of BNR_NOTES and writes the rest back; 0 if it is no note (it is dropped).</summary>
        private static int TakeNote()
        {
            List<string> queue = NoteQueue();
            if (queue.Count == 0)
                return 0;
            Environment.SetEnvironmentVariable("BNR_NOTES", string.Join(",", queue.Skip(1)));
            return int.TryParse(queue[0], out int note) && note > 0 ? note : 0;
        }

        private static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static int Number(string name, int fallback)
        {
            return int.TryParse(Setting(name, null), out int value) ? value : fallback;
        }

        private static List<(int Value, int Count)> Pairs(string name, string fallback)
        {
            var pairs = new List<(int Value, int Count)>();
            foreach (string entry in Setting(name, fallback).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] fields = entry.Split(':');
                if (fields.Length != 2 || !int.TryParse(fields[0], out int value) || value <= 0 || !int.TryParse(fields[1], out int count) || count < 0)
                    throw new ArgumentException($"{name}: '{entry}' is not value:count (minor units, e.g. 5000:10)");
                pairs.Add((value, count));
            }
            return pairs;
        }
    }
}
