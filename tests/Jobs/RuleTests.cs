/*
 * Checks the behaviour the jobs depend on, each test on a fresh Kiosk. It covers whether a payment
 * starts without the coin recycler, and how Init retries or a later call connects it. It also
 * covers what a rollback pays back before and after notes were stored, and that a repeated BNR
 * error is kept once. The last tests cover coin counting across payments and the acceptor state
 * after Init. OnLog lets a test act on the recycler's log messages.
 */
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Connections;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Messages;
using Mint.Hardware.CashRecycler.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Models;
using Mint.Hardware.CashRecycler.Entities.Models.Responses;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Mint.Hardware.CashRecycler.CpiBNR.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the payment's device check, rollbacks, error keys, and the coin
    /// recycler's counters and inhibit.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// A minimal ILogger that passes each formatted message to a delegate. IsEnabled is always
        /// true so no level is filtered, and BeginScope gives no scope.
        /// </summary>
        private sealed class OnLog : ILogger
        {
            private readonly Action<string> _log;
            public OnLog(Action<string> log) => _log = log;
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => _log(formatter(state, exception));
        }

        [Fact]
        public void Payment_with_notes_only_starts_and_pays_change_in_notes()
        {
            using var kiosk = new Kiosk(coins: false);
            kiosk.Recycler.Init();
            Kiosk.InsertNotes("5000,2000");

            // A price of 60 against 50.00 + 20.00 = 70.00 inserted leaves 10.00 change, paid in
            // notes since this Kiosk has no coin side.
            kiosk.Recycler.ProceedPay(60);

            var paid = (PayCompleteModel)kiosk.Await<CommandStatusResponse>(r => r.CommandInfo is PayCompleteModel).CommandInfo;
            Assert.Equal(70m, paid.InsertedMoney);
            Assert.Equal(10m, paid.Payout);
        }

        [Fact]
        public void Payment_does_not_start_while_the_coin_recycler_is_unreachable()
        {
            using var kiosk = new Kiosk(coins: true);
            // The simulator is killed before Init. Seen is cleared after Init so that only the
            // callbacks from ProceedPay are checked.
            kiosk.StopSimulator();
            kiosk.Recycler.Init();
            kiosk.Seen.Clear();

            kiosk.Recycler.ProceedPay(10);

            Assert.Contains("OnTransportError", kiosk.Seen);
            Assert.DoesNotContain("OnPaymentStart", kiosk.Seen);
        }

        [Fact]
        public void Init_connects_the_coin_recycler_when_only_its_first_attempt_fails()
        {
            using var kiosk = new Kiosk(coins: true);
            kiosk.PauseSimulator(true);
            // The first attempt times out on the stopped stand-in; it is resumed before the retry.
            kiosk.Recycler.Logger = new OnLog(m => { if (m.Contains("Error during device initializating")) { kiosk.PauseSimulator(false); Thread.Sleep(300); } });

            Assert.Equal(CashRecyclerConnectionStatus.Online, kiosk.Recycler.Init());
        }

        [Fact]
        public void A_coin_recycler_unreachable_at_Init_is_connected_on_its_next_use()
        {
            using var kiosk = new Kiosk(coins: true);
            kiosk.PauseSimulator(true);
            // Init runs while the process is paused, so the coin side stays unconnected. Stock
            // calls GetMoneyStatus, and reading 50 from this hopper shows the connection was made
            // during that call.
            kiosk.Recycler.Init();
            kiosk.PauseSimulator(false);

            Assert.Equal(50, kiosk.Stock(MoneyType.Coin, 50));
        }

        [Fact]
        public void Rollback_hands_back_the_escrow_in_major_units()
        {
            using var kiosk = new Kiosk(coins: false);
            kiosk.Recycler.Init();
            Kiosk.InsertNotes("5000");
            kiosk.Recycler.ProceedPay(100);
            // Waits until the note is reported before the cancel.
            kiosk.Await<CashInResponse>();

            kiosk.Recycler.CancelProceedPay().Wait();

            var handedBack = kiosk.Await<PayoutResponse>(r => r.PayoutType == PayoutType.EmptyEscrowRollback && r.IsComplete);
            // The 5000 minor-unit note comes back as 50 in major units.
            Assert.Equal(50m, handedBack.PayoutAmount);
        }

        [Fact]
        public void Rollback_after_the_escrow_was_emptied_pays_the_amount_from_the_recyclers()
        {
            using var kiosk = new Kiosk(coins: false);
            kiosk.Recycler.Init();
            // The escrow holds three notes (Kiosk), so the third makes the driver store them.
            Kiosk.InsertNotes("1000,1000,1000");
            kiosk.Recycler.ProceedPay(100);
            // The match ignores the item itself and waits until three CashInResponse callbacks are
            // recorded.
            kiosk.Await<CashInResponse>(r => kiosk.Seen.OfType<CashInResponse>().Count() == 3);
            // 9 s lets the driver finish storing the full escrow before the cancel.
            Thread.Sleep(9000);

            kiosk.Recycler.CancelProceedPay().Wait();

            var paid = kiosk.Await<PayoutResponse>(r => r.PayoutType == PayoutType.EmptyEscrowRollback && r.IsComplete);
            Assert.False(paid.IsNotEnoughMoney);
            // Three 10.00 notes make 30, paid from the recyclers, and the stock was enough to
            // cover it.
            Assert.Equal(30m, paid.PayoutAmount);
        }

        [Fact]
        public void An_error_key_is_kept_once_and_raises_one_transport_error()
        {
            using var kiosk = new Kiosk(coins: false);
            kiosk.Recycler.Init();
            // With the simulated BNR reporting NotReady, each later call meets the same fault.
            Environment.SetEnvironmentVariable("BNR_STATUS", "NotReady");

            // Two payouts and a reset all hit that fault; the key must be stored once, and the
            // transport error callback must fire once.
            kiosk.Recycler.Payout(0);
            kiosk.Recycler.Payout(0);
            kiosk.Recycler.ResetDevice().Wait();

            Assert.Single(kiosk.Recycler.GetDeviceErrors().Result, e => e.Key == "bnr_safe_door_status");
            Assert.Single(kiosk.Seen, s => Equals(s, "OnTransportError"));
        }

        [Fact]
        public void A_second_coin_payment_with_the_same_running_total_is_counted()
        {
            // The second coin comes 3 s after the first, once the first payment has closed the acceptor.
            using var kiosk = new Kiosk(coins: true, insertedCoins: "100 100", coinGapMs: 3000);
            kiosk.Recycler.Init();

            // The first payment of 1 ends on the first 1.00 coin. Clearing Seen keeps Await from
            // returning that payment's completion for the second payment.
            kiosk.Recycler.ProceedPay(1);
            kiosk.Await<string>(s => s == "OnPaymentFinish Ok");
            kiosk.Seen.Clear();
            kiosk.Recycler.ProceedPay(1);

            var paid = (PayCompleteModel)kiosk.Await<CommandStatusResponse>(r => r.CommandInfo is PayCompleteModel).CommandInfo;
            // The second 1.00 coin is counted for the second payment.
            Assert.Equal(1m, paid.InsertedMoney);
        }

        [Fact]
        public void Init_disables_a_coin_acceptor_left_enabled()
        {
            // The stand-in waits 3 s before it takes a coin, longer than Init takes.
            using var kiosk = new Kiosk(coins: true, insertedCoins: "100", coinGapMs: 3000);
            // A raw ccTalk message goes from address 1 to the coin device at address 2. It is sent
            // on a line that is closed again before Init opens its own.
            using (var line = new ConnectionRs232 { PortName = kiosk.Port, BaudRate = 115200, RemoveEcho = true })
            {
                line.Open();
                line.Send(new CctalkMessage { DestAddr = 2, SourceAddr = 1, Header = 231, Data = new byte[] { 0xFF, 0x00 } }, CctalkChecksum.Instance);
            }
            kiosk.Recycler.Init();
            // The stock after Init, before the coin arrives.
            var ones = kiosk.Stock(MoneyType.Coin, 100);

            // 4 s outlasts the 3 s gap, so the coin has been offered; an unchanged count shows it
            // was not taken.
            Thread.Sleep(4000);

            Assert.Equal(ones, kiosk.Stock(MoneyType.Coin, 100));
        }
    }
}
