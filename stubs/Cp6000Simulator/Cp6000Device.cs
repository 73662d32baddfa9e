// Stand-in for the CP6000 coin recycler device (a ccTalk simulator on a pseudo-terminal):
// this file keeps the state the driver reads (hoppers, cashbox, counters, inhibits, activity
// register) and answers each ccTalk header that CP6000CctalkDevice sends.
using System.Text;

namespace Cp6000Simulator
{
    internal sealed class Hopper
    {
        public string Id;
        public int Count;

        /// <summary>Characters 2-4 (0-based) of the coin id are the value in minor units.</summary>
        public int Value => int.Parse(Id.Substring(2, 3));
    }

    internal sealed class Cp6000Device
    {
        private const int Positions = 8;     // coin table: one position per hopper coin, rest "......"
        private const int InitMs = 800;      // ChargerInitialising after power-up
        private const int CoinMs = 700;      // 0x87 while a coin is taken (>= 3 polls of 200 ms)
        private const int CoinTailMs = 200;  // then 0x03 (singulator + escalator) before idle
        private static readonly string[] DefaultIds = { "UA010A", "UA025A", "UA050A", "UA100A", "UA200A", "UA500A" };

        private readonly object _sync = new object();
        private readonly Hopper[] _hoppers;
        private readonly string[] _coinIds;
        private readonly int[] _coinsIn = new int[Positions];
        private readonly int[] _coinsOut = new int[Positions];
        private readonly byte[] _inhibit = new byte[2];
        private byte _masterInhibit = 1;
        private int _cashbox, _moneyIn, _moneyOut, _paid, _expected;
        private byte _payStatus;
        private long _initUntil, _coinUntil, _coinTailUntil, _outUntil, _escUntil;

        public byte Address { get; }
        public int Capacity { get; }
        public bool Trace { get; }

        private Cp6000Device(byte address, Hopper[] hoppers, int cashbox, int capacity, bool trace)
        {
            Address = address;
            _hoppers = hoppers;
            _cashbox = cashbox;
            Capacity = capacity;
            Trace = trace;
            _coinIds = Enumerable.Range(0, Positions).Select(i => i < hoppers.Length ? hoppers[i].Id : "......").ToArray();
        }

        /// <summary>Reads CP6000_ADDRESS, CP6000_HOPPERS, CP6000_CASHBOX, CP6000_CAPACITY, CP6000_TRACE.</summary>
        public static Cp6000Device FromEnvironment()
        {
            byte address = byte.Parse(Env("CP6000_ADDRESS", "2"));
            string spec = Env("CP6000_HOPPERS", string.Join(",", DefaultIds.Select(id => id + ":50")));
            var hoppers = spec.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(':'))
                .Select(p => new Hopper { Id = p[0].Trim(), Count = p.Length > 1 ? int.Parse(p[1]) : 50 })
                .ToArray();
            if (hoppers.Length != 6) throw new FormatException("CP6000_HOPPERS must list 6 hoppers as id:count, e.g. UA050A:50");
            var bad = hoppers.FirstOrDefault(h => h.Id.Length != 6 || !h.Id.Substring(2, 3).All(char.IsAsciiDigit)
                || h.Value == 0 || h.Count < 0 || h.Count > short.MaxValue);
            if (bad != null) throw new FormatException($"bad hopper '{bad.Id}:{bad.Count}': the id needs 6 characters, the value (1-999 minor units) at characters 3-5, e.g. UA050A");
            if (hoppers.Select(h => h.Value).Distinct().Count() != hoppers.Length) throw new FormatException("CP6000_HOPPERS: each hopper needs its own coin value");
            return new Cp6000Device(address, hoppers, int.Parse(Env("CP6000_CASHBOX", "0")),
                int.Parse(Env("CP6000_CAPACITY", "1000")), Env("CP6000_TRACE", "0") != "0");
        }

        public IEnumerable<Hopper> Hoppers => _hoppers;

        /// <summary>The coin position whose id has this value, or -1.</summary>
        public int PositionOf(int value) => Array.FindIndex(_coinIds, id => id != "......" && int.Parse(id.Substring(2, 3)) == value);

        public void PowerUp() => _initUntil = Now + InitMs;

        /// <summary>
        /// The customer inserts the coins one at a time, each only while the acceptor takes it
        /// (its inhibit bit set, master inhibit off, not initialising or paying out); coins wait
        /// while the acceptor is inhibited.
        /// </summary>
        public void InsertCoins(IReadOnlyList<int> values, int gapMs)
        {
            foreach (int value in values)
            {
                int pos = PositionOf(value);
                bool waiting = false;
                while (true)
                {
                    if (!Accepts(pos))
                    {
                        if (!waiting) Program.Log($"coin {value} waits until the acceptor takes coins");
                        waiting = true;
                        Thread.Sleep(50);
                        continue;
                    }
                    Thread.Sleep(gapMs);
                    lock (_sync)
                    {
                        if (Accepts(pos))
                        {
                            TakeCoin(pos);
                            break;
                        }
                    }
                }
                Thread.Sleep(CoinMs + CoinTailMs);
            }
            Program.Log("all coins inserted");
        }

        private bool Accepts(int pos)
        {
            lock (_sync)
            {
                long now = Now;
                return (_inhibit[pos / 8] & (1 << (pos % 8))) != 0 && (_masterInhibit & 1) != 0
                    && now >= _initUntil && now >= _outUntil && now >= _escUntil && now >= _coinTailUntil;
            }
        }

        private void TakeCoin(int pos)
        {
            var hopper = _hoppers.First(h => h.Id == _coinIds[pos]);
            _moneyIn += hopper.Value;
            _coinsIn[pos]++;
            string where;
            if (hopper.Count < Capacity)
            {
                hopper.Count++;
                where = $"hopper {Array.IndexOf(_hoppers, hopper) + 1} ({hopper.Id} now {hopper.Count})";
            }
            else
            {
                _cashbox += hopper.Value;
                where = $"cashbox (now {_cashbox})";
            }
            _coinUntil = Now + CoinMs;
            _coinTailUntil = _coinUntil + CoinTailMs;
            Program.Log($"coin taken: {hopper.Value} ({hopper.Id}) -> {where}; money in {_moneyIn}");
        }

        /// <summary>
        /// Handles one received frame [dest][len][src][hdr][data][chk]. Returns the reply frame, or
        /// null for a bad checksum or another destination.
        /// </summary>
        public byte[] Handle(byte[] frame)
        {
            if (frame.Sum(b => b) % 256 != 0 || frame[0] != Address) return null;
            byte header = frame[3];
            byte[] data = frame.Skip(4).Take(frame[1]).ToArray();
            byte[] reply;
            lock (_sync)
            {
                reply = Answer(header, data);
            }
            // reply: [dest = request src][len][own address][0 = ACK, or 5 = NAK for what it does not know][data][chk]
            var result = new List<byte> { frame[2], (byte)(reply?.Length ?? 0), Address, (byte)(reply == null ? 5 : 0) };
            result.AddRange(reply ?? Array.Empty<byte>());
            result.Add((byte)(256 - result.Sum(b => b) % 256));
            return result.ToArray();
        }

        private byte[] Answer(byte header, byte[] d)
        {
            byte[] ack = Array.Empty<byte>();
            switch (header)
            {
                case 254: return ack;                                   // simple poll
                case 246: return Encoding.ASCII.GetBytes("CPI");        // manufacturer id
                case 245: return Encoding.ASCII.GetBytes("Coin Acceptor");
                case 244: return Encoding.ASCII.GetBytes("CP6000");     // product code
                // Every simulated unit sends this same fixed serial number, whereas each real
                // ccTalk device reports its own.
                case 242: return new byte[] { 0x40, 0xE2, 0x01 };       // serial 123456, LSB first
                // This stub always reports that the self-check found no fault, whereas a real
                // ccTalk device answers with the code of any fault it finds.
                case 232: return new byte[] { 0 };                      // self check: ok
                case 230: return (byte[])_inhibit.Clone();
                case 231:
                    if (d.Length != 2) return null;
                    if (d[0] != _inhibit[0] || d[1] != _inhibit[1])
                    {
                        Program.Log($"inhibit mask {d[0]:X2} {d[1]:X2} ({(d[0] == 0 && d[1] == 0 ? "acceptor disabled" : "acceptor enabled")})");
                    }
                    d.CopyTo(_inhibit, 0);
                    return ack;
                case 228:
                    _masterInhibit = d.Length > 0 ? d[0] : _masterInhibit;
                    Program.Log($"master inhibit status {_masterInhibit}");
                    return ack;
                case 247: return new byte[] { Positions, (byte)_hoppers.Length, 0 };
                case 184:
                    return Encoding.ASCII.GetBytes(d.Length > 0 && d[0] < Positions ? _coinIds[d[0]] : "......");
                case 193: return Counts(_coinsOut);
                case 82: return Counts(_coinsIn);
                case 186: return BitConverter.GetBytes(_cashbox).Concat(new byte[2]).ToArray();
                case 170: case 169: case 151: case 48: return ack;
                case 128: return BitConverter.GetBytes(_moneyIn);
                case 127: return BitConverter.GetBytes(_moneyOut).Concat(new byte[7]).ToArray();
                case 126:
                    _moneyIn = _moneyOut = 0;
                    Array.Clear(_coinsIn);
                    Array.Clear(_coinsOut);
                    Program.Log("money counters cleared");
                    return ack;
                case 125: return d.Length < 4 ? null : PayOut(BitConverter.ToInt32(d, 0));
                case 124:
                    return new[] { _payStatus }.Concat(BitConverter.GetBytes(_paid)).Concat(BitConverter.GetBytes(_expected)).ToArray();
                case 123: return new[] { ActivityByte0(), (byte)0 };
                case 122: return new byte[] { 0, 0 };
                case 121:
                    if (d.Length < 1) return null;
                    int purgeCount = d.Length > 1 ? d[1] : 0;
                    for (int h = 1; h <= _hoppers.Length; h++)
                    {
                        if (d[0] == 255 || d[0] == h)
                        {
                            Dispense(h, purgeCount == 0 ? int.MaxValue : purgeCount, "purge");
                        }
                    }
                    return ack;
                case 120:
                    if (d.Length < 3 || Hop(d[0]) == null) return null;
                    Hop(d[0]).Count = Math.Max((short)0, BitConverter.ToInt16(d, 1));
                    Program.Log($"hopper {d[0]} ({Hop(d[0]).Id}) balance set to {Hop(d[0]).Count}");
                    return ack;
                case 119:
                    var hopper = d.Length > 0 ? Hop(d[0]) : null;
                    return hopper == null ? null
                        : Encoding.ASCII.GetBytes(hopper.Id).Concat(BitConverter.GetBytes((short)hopper.Count)).ToArray();
                case 118:
                    if (d.Length < 4) return null;
                    _cashbox = BitConverter.ToInt32(d, 0);
                    Program.Log($"cashbox value set to {_cashbox}");
                    return ack;
                case 117: return BitConverter.GetBytes(_cashbox);
                case 104: return new byte[] { 0 };
                case 86: return new byte[4];
                case 85:   // [hopper, count low byte, count high byte]
                    if (d.Length < 3 || Hop(d[0]) == null) return null;
                    Dispense(d[0], BitConverter.ToUInt16(d, 1), "dispense pattern");
                    return ack;
                case 84: return BitConverter.GetBytes((short)Capacity);   // request [hopper + 2, 8]
                default:
                    Program.Log($"unknown header {header}: NAK");
                    return null;
            }
        }

        /// <summary>Pays greedily from the hoppers, largest coin first, within their balances.</summary>
        private byte[] PayOut(int amount)
        {
            int remaining = Math.Max(amount, 0), coins = 0;
            var parts = new List<string>();
            foreach (var h in _hoppers.OrderByDescending(h => h.Value))
            {
                int n = Math.Min(h.Count, remaining / h.Value);
                if (n > 0)
                {
                    h.Count -= n;
                    remaining -= n * h.Value;
                    coins += n;
                    _coinsOut[Array.IndexOf(_coinIds, h.Id)] += n;
                    parts.Add($"{n} x {h.Id}");
                }
            }
            _expected = amount;
            _paid = Math.Max(amount, 0) - remaining;
            _payStatus = (byte)(remaining == 0 ? 0 : 1);
            _moneyOut += _paid;
            _outUntil = Now + 100 + 20 * coins;
            Program.Log($"payout {amount}: paid {_paid}, unpaid {amount - _paid} ({(parts.Count == 0 ? "no coins" : string.Join(", ", parts))})");
            return Array.Empty<byte>();
        }

        /// <summary>Moves min(count, balance) coins out of hopper h (85 and 121).</summary>
        private void Dispense(int h, int count, string what)
        {
            var hopper = _hoppers[h - 1];
            int n = Math.Min(count, hopper.Count);
            hopper.Count -= n;
            _coinsOut[Array.IndexOf(_coinIds, hopper.Id)] += n;
            _outUntil = Math.Max(_outUntil, Now + 100 + 20 * n);
            _escUntil = _outUntil + 150;   // escalator stops a little after money-out clears
            Program.Log($"{what}: hopper {h} paid {n} x {hopper.Id}, {hopper.Count} left");
        }

        private byte ActivityByte0()
        {
            long now = Now;
            int b = 0;
            if (now < _initUntil) b |= 0x40;            // ChargerInitialising
            if (now < _coinUntil) b |= 0x87;            // entry flap, singulator, escalator, money in
            else if (now < _coinTailUntil) b |= 0x03;   // singulator + escalator
            if (now < _outUntil) b |= 0x09;             // processing money out + singulator
            if (now < _escUntil) b |= 0x02;             // escalator
            return (byte)b;
        }

        private Hopper Hop(int number) => number >= 1 && number <= _hoppers.Length ? _hoppers[number - 1] : null;

        private static byte[] Counts(int[] counts) =>
            counts.SelectMany(c => BitConverter.GetBytes((short)Math.Min(c, short.MaxValue))).ToArray();

        private static long Now => Environment.TickCount64;

        private static string Env(string name, string fallback) =>
            string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)) ? fallback : Environment.GetEnvironmentVariable(name);
    }
}
