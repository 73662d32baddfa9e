// Stand-in for the CP6000 coin recycler device (a ccTalk simulator on a pseudo-terminal):
// makes a pty, links its slave at the given path, echoes every byte the driver sends (single-wire
// bus) and answers the ccTalk frames addressed to it.
// Usage: dotnet run --project stubs/Cp6000Simulator -- <port-path> [coin ...]
using System.Runtime.InteropServices;

namespace Cp6000Simulator
{
    internal static class Program
    {
        private static readonly object LogSync = new object();

        private static int Main(string[] args)
        {
            if (args.Length < 1 || args[0].StartsWith('-'))
            {
                Console.Error.WriteLine("usage: Cp6000Simulator <port-path> [coin ...]   (coins in minor units, e.g. 50 100 200)");
                Console.Error.WriteLine("env: CP6000_ADDRESS (2), CP6000_HOPPERS (UA010A:50,...,UA500A:50), CP6000_CASHBOX (0),");
                Console.Error.WriteLine("     CP6000_CAPACITY (1000), CP6000_COIN_GAP_MS (1000), CP6000_TRACE (0)");
                return 2;
            }
            string link = Path.GetFullPath(args[0]);
            Cp6000Device device;
            var coins = new List<int>();
            int gapMs;
            try
            {
                device = Cp6000Device.FromEnvironment();
                gapMs = int.Parse(Environment.GetEnvironmentVariable("CP6000_COIN_GAP_MS") ?? "1000");
                foreach (string arg in args.Skip(1))
                {
                    if (!int.TryParse(arg, out int value) || device.PositionOf(value) < 0)
                    {
                        throw new FormatException($"coin '{arg}' matches no hopper coin ({string.Join(", ", device.Hoppers.Select(h => h.Value))})");
                    }
                    coins.Add(value);
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("Cp6000Simulator: " + e.Message);
                return 2;
            }

            using var pty = Pty.Open();
            var existing = new FileInfo(link);
            if (existing.LinkTarget != null)
            {
                existing.Delete();
            }
            else if (existing.Exists || Directory.Exists(link))
            {
                Console.Error.WriteLine($"Cp6000Simulator: {link} exists and is not a symlink; not replacing it");
                return 2;
            }
            File.CreateSymbolicLink(link, pty.SlavePath);

            using var stop = new ManualResetEventSlim();
            using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });

            Log($"CP6000 stand-in started: address {device.Address}, pty {pty.SlavePath}, link {link}");
            Log("hoppers: " + string.Join(", ", device.Hoppers.Select((h, i) => $"{i + 1}={h.Id}:{h.Count}")));
            Log(coins.Count == 0 ? "no coins to insert" : $"coins to insert: {string.Join(" ", coins)} (gap {gapMs} ms)");
            device.PowerUp();
            new Thread(() => Serve(pty, device)) { IsBackground = true, Name = "cctalk" }.Start();
            if (coins.Count > 0)
            {
                new Thread(() => device.InsertCoins(coins, gapMs)) { IsBackground = true, Name = "coins" }.Start();
            }
            lock (LogSync)
            {
                Console.WriteLine($"ready {link}");
            }

            stop.Wait();
            if (new FileInfo(link).LinkTarget == pty.SlavePath)
            {
                File.Delete(link);
            }
            Log("stopped");
            return 0;
        }

        /// <summary>
        /// Echoes each byte as it arrives, cuts frames [dest][len][src][hdr][data][chk] out of the
        /// stream and writes the reply after the echo. A partial frame is dropped after 100 ms of
        /// silence, so the stream resynchronises.
        /// </summary>
        private static void Serve(Pty pty, Cp6000Device device)
        {
            var buffer = new List<byte>();
            var chunk = new byte[512];
            while (true)
            {
                int n = pty.Read(chunk, 100);
                if (n == 0)
                {
                    if (buffer.Count > 0 && device.Trace)
                    {
                        Log("dropped partial frame " + Pty.Hex(buffer.ToArray(), buffer.Count));
                    }
                    buffer.Clear();
                    continue;
                }
                pty.Write(chunk, n);
                buffer.AddRange(chunk.Take(n));
                while (buffer.Count >= 5 && buffer.Count >= buffer[1] + 5)
                {
                    byte[] frame = buffer.GetRange(0, buffer[1] + 5).ToArray();
                    buffer.RemoveRange(0, frame.Length);
                    byte[] reply = device.Handle(frame);
                    if (reply != null)
                    {
                        pty.Write(reply, reply.Length);
                    }
                    if (device.Trace)
                    {
                        Log($"<- {Pty.Hex(frame, frame.Length)}   -> {(reply == null ? "(no reply)" : Pty.Hex(reply, reply.Length))}");
                    }
                }
            }
        }

        public static void Log(string message)
        {
            lock (LogSync)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
            }
        }
    }
}
