using System.Collections.Concurrent;
using System.Diagnostics;
using Mint.Hardware.CashRecycler.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Models;
using Xunit;

// The BNR stand-in is one device per process and BNRMainModule keeps static state, so the tests
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mint.Hardware.CashRecycler.CpiBNR.Tests
{
    /// <summary>
    /// The host's part for the job tests: one CpiBNR, made and joined as the example host does,
    /// with every callback recorded; with coins, a CP6000 stand-in on its own pseudo-terminal.
    /// </summary>
    internal sealed class Kiosk : IDisposable
    {
        private readonly Process _simulator;

        static Kiosk()
        {
            // Read once, when the process's BNR stand-in starts: a small escrow, quick notes.
            Environment.SetEnvironmentVariable("BNR_ESCROW_CAPACITY", "3");
            Environment.SetEnvironmentVariable("BNR_NOTE_DELAY_MS", "50");
            Environment.SetEnvironmentVariable("BNR_TAKE_MS", "100");
        }

        public Kiosk(bool coins, string insertedCoins = "", int maxChange = 500, int coinGapMs = 1000, string hoppers = "")
        {
            Environment.SetEnvironmentVariable("BNR_NOTES", null);
            Environment.SetEnvironmentVariable("BNR_STATUS", null);
            Port = $"/tmp/cp6000-test-{Guid.NewGuid():N}";
            if (coins)
            {
                var ready = new ManualResetEventSlim();
                _simulator = new Process { StartInfo = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Cp6000Simulator.dll")}\" {Port} {insertedCoins}") { RedirectStandardOutput = true, Environment = { ["CP6000_COIN_GAP_MS"] = $"{coinGapMs}", ["CP6000_HOPPERS"] = hoppers } } };
                _simulator.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("ready") == true) ready.Set(); };
                _simulator.Start();
                _simulator.BeginOutputReadLine();
                Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "the CP6000 stand-in did not start");
            }
            Recycler = new CpiBNR(coins, Port, "", 2, 6041, "", "UAH", 100, maxChange, 10);
            var actions = Recycler.Actions;
            actions.OnResponse = r => Seen.Enqueue(r);
            actions.OnTransportError = () => Seen.Enqueue("OnTransportError");
            actions.OnIncorrectState = () => Seen.Enqueue("OnIncorrectState");
            actions.OnPaymentStart = (device, state) => Seen.Enqueue("OnPaymentStart");
            actions.OnPaymentFinish = state => Seen.Enqueue("OnPaymentFinish " + state);
            actions.OnStatus = status => Seen.Enqueue(status);
        }

        public CpiBNR Recycler { get; }

        public string Port { get; }

        public ConcurrentQueue<object> Seen { get; } = new ConcurrentQueue<object>();

        public static void InsertNotes(string notes) => Environment.SetEnvironmentVariable("BNR_NOTES", notes);

        /// <summary>Waits for the first recorded callback of type T that matches.</summary>
        public T Await<T>(Func<T, bool> match = null, int seconds = 40)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                foreach (var item in Seen.OfType<T>())
                    if (match == null || match(item))
                        return item;
                Thread.Sleep(100);
            }
            throw new TimeoutException($"no {typeof(T).Name} in {seconds} s: {string.Join(", ", Seen.Select(s => s.GetType().Name))}");
        }

        /// <summary>The count in the recycler (Banknote) or hopper (Coin) of that value in minor units.</summary>
        public int Stock(MoneyType type, decimal value) =>
            Recycler.GetMoneyStatus().Result.Status.PayoutStatus.Where(m => (m.MoneyType == MoneyType.Coin) == (type == MoneyType.Coin) && m.Value == value).Sum(m => m.Count);

        /// <summary>Stops (SIGSTOP) or resumes (SIGCONT) the CP6000 stand-in: a stopped one answers nothing.</summary>
        public void PauseSimulator(bool pause) => Process.Start("kill", $"-{(pause ? "STOP" : "CONT")} {_simulator.Id}")!.WaitForExit();

        public void StopSimulator()
        {
            _simulator.Kill(true);
            _simulator.WaitForExit();
            File.Delete(Port);
        }

        public void Dispose()
        {
            try
            {
                // A payment still running holds the coin recycler's lock, which Close waits for.
                Recycler._paymentCancellationTokenSource?.Cancel();
                Recycler.Close().Wait();
            }
            catch (Exception)
            {
                // A test may have closed it already.
            }
            if (_simulator is { HasExited: false })
                StopSimulator();
            Environment.SetEnvironmentVariable("BNR_NOTES", null);
        }
    }
}
