/*
 * Runs each host job of CpiBNR end to end on a Kiosk. The Kiosk holds a simulated BNR in process
 * and, when coins is true, a CP6000 simulator process on its own port. Each test calls Init, runs
 * one job, then checks the task result or the callbacks recorded in Seen, which Await polls. Stock
 * reads counts through GetMoneyStatus, so before-and-after counts show what a job moved.
 * ProceedPay and Payout take major units; stock values, note strings and Denominate take minor
 * units.
 */
using Mint.Hardware.CashRecycler.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Models;
using Mint.Hardware.CashRecycler.Entities.Models.Responses;
using Xunit;

namespace Mint.Hardware.CashRecycler.CpiBNR.Tests
{
    /// <summary>
    /// One test a job of CpiBNR (PLAN.md jobs 1-15), run as the host runs it, with the stand-ins.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void Init_connects_both_devices_and_closes_a_cash_in_left_open()
        {
            using var kiosk = new Kiosk(coins: true);
            // A separate Bnr object starts a cash-in on the process's single simulated device, so
            // Init meets a cash-in that is already open.
            var bnr = new Mei.Bnr.Bnr();
            bnr.CashInStart();
            bnr.CashIn();

            Assert.Equal(CashRecyclerConnectionStatus.Online, kiosk.Recycler.Init());
            Assert.True(kiosk.Recycler.IsReady);
            // Read through that same object, the open transaction is gone after Init.
            Assert.Equal(Mei.Bnr.TransactionType.None, bnr.TransactionStatus.CurrentTransaction);
        }

        [Fact]
        public void TestDevice_and_GetDeviceStatus_report_both_devices_online()
        {
            using var kiosk = new Kiosk(coins: true);
            kiosk.Recycler.Init();

            // .Result blocks on each job's task; both jobs must report Online after Init.
            Assert.Equal(CashRecyclerConnectionStatus.Online, kiosk.Recycler.TestDevice().Result);
            Assert.Equal(CashRecyclerConnectionStatus.Online, kiosk.Recycler.GetDeviceStatus().Result);
        }

        [Fact]
        public void GetInfo_shows_the_status_of_both_devices()
        {
            using var kiosk = new Kiosk(coins: true);
            kiosk.Recycler.Init();

            var info = kiosk.Recycler.GetInfo().Result;

            // The info text must hold both status lines, one for each device.
            Assert.Contains("Status : OnLine", info);
            Assert.Contains("Status : True", info);
        }

        [Fact]
        public void Payment_in_notes_and_coins_pays_the_change_in_coins()
        {
            // The coins 2.00 and 1.00 come from the coin simulator, and the note from InsertNotes.
            using var kiosk = new Kiosk(coins: true, insertedCoins: "200 100");
            kiosk.Recycler.Init();
            // The count of 0.50 coins before the payment, used to measure the change paid.
            var halves = kiosk.Stock(MoneyType.Coin, 50);
            Kiosk.InsertNotes("5000");

            // A price of 52.50 against 50.00 + 2.00 + 1.00 = 53.00 inserted leaves 0.50 change,
            // paid as one 0.50 coin.
            kiosk.Recycler.ProceedPay(52.5m);

            var paid = (PayCompleteModel)kiosk.Await<CommandStatusResponse>(r => r.CommandInfo is PayCompleteModel).CommandInfo;
            Assert.Equal(53m, paid.InsertedMoney);
            Assert.Equal(0.5m, paid.Payout);
            Assert.Contains("OnPaymentFinish Ok", kiosk.Seen);
            Assert.Equal(halves - 1, kiosk.Stock(MoneyType.Coin, 50));
            // Every PayoutResponse carries the 0.5 change in InsertedMoney.
            Assert.All(kiosk.Seen.OfType<PayoutResponse>(), r => Assert.Equal(0.5m, r.InsertedMoney));
        }

        [Fact]
        public void Cancel_hands_back_the_inserted_note_and_coin()
        {
            // The 5.00 coin comes 3 s after the first, once the payment is cancelled: uploading takes it.
            using var kiosk = new Kiosk(coins: true, insertedCoins: "100 500", coinGapMs: 3000);
            kiosk.Recycler.Init();
            Kiosk.InsertNotes("5000");
            kiosk.Recycler.ProceedPay(100);
            // Waiting for both the coin and the note to be reported puts the cancel after both
            // were taken in.
            kiosk.Await<CashInResponse>(r => r.MoneyType == MoneyType.Coin);
            kiosk.Await<CashInResponse>(r => r.MoneyType == MoneyType.Money);

            Assert.True(kiosk.Recycler.CancelProceedPay().Result);

            var handedBack = kiosk.Await<PayoutResponse>(r => r.PayoutType == PayoutType.EmptyEscrowRollback && r.IsComplete);
            // The 1.00 coin plus the 50.00 note make 51.00 handed back; the later 5.00 coin is not
            // part of it.
            Assert.Equal(51m, handedBack.InsertedMoney);
            Assert.Equal(51m, handedBack.PayoutAmount);
            // The 6 s window covers the 3 s gap, so the upload counts the late coin of value 500.
            using var uploading = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            Assert.Equal(500m, kiosk.Recycler.MoneyUploading(uploading.Token).Result.InsertedMoney.Single(m => m.MoneyType == MoneyType.Coin).Value);
        }

        [Fact]
        public void EndTransaction_stores_the_inserted_notes_and_stops_taking_money()
        {
            using var kiosk = new Kiosk(coins: false);
            kiosk.Recycler.Init();
            var twenties = kiosk.Stock(MoneyType.Money, 2000);
            Kiosk.InsertNotes("2000");
            kiosk.Recycler.ProceedPay(100);
            // Waits for the 20.00 note to be taken before the transaction is ended.
            kiosk.Await<CashInResponse>();

            kiosk.Recycler.EndTransaction().Wait();
            // A note is offered after EndTransaction, with 1.5 s for any intake to pick it up.
            Kiosk.InsertNotes("5000");
            Thread.Sleep(1500);

            Assert.Equal(twenties + 1, kiosk.Stock(MoneyType.Money, 2000));
            // BNR_NOTES still holding 5000 shows that no intake read it, and only the first note
            // produced a CashInResponse.
            Assert.Equal("5000", Environment.GetEnvironmentVariable("BNR_NOTES"));
            Assert.Single(kiosk.Seen.OfType<CashInResponse>());
        }

        [Fact]
        public void Payout_pays_the_notes_part_in_notes_and_the_rest_in_coins()
        {
            using var kiosk = new Kiosk(coins: true);
            kiosk.Recycler.Init();
            var tens = kiosk.Stock(MoneyType.Money, 1000);
            var twos = kiosk.Stock(MoneyType.Coin, 200);
            var fives = kiosk.Stock(MoneyType.Coin, 500);

            // For 12.75, one 10.00 note is paid. The 2.75 rest in coins uses one 2.00 coin and no
            // 5.00 coin.
            kiosk.Recycler.Payout(12.75m);

            Assert.Equal(tens - 1, kiosk.Stock(MoneyType.Money, 1000));
            Assert.Equal(twos - 1, kiosk.Stock(MoneyType.Coin, 200));
            Assert.Equal(fives, kiosk.Stock(MoneyType.Coin, 500));
        }

        [Fact]
        public void Denominate_dispenses_notes_from_the_recyclers()
        {
            using var kiosk = new Kiosk(coins: false);
            kiosk.Recycler.Init();
            var twenties = kiosk.Stock(MoneyType.Money, 2000);

            // 2000 minor units is one 20.00 note.
            kiosk.Recycler.Denominate(2000);

            Assert.Equal(twenties - 1, kiosk.Stock(MoneyType.Money, 2000));
        }

        [Fact]
        public void Money_collection_empties_the_recyclers_to_float_and_resets_the_cashbox()
        {
            using var kiosk = new Kiosk(coins: false);
            kiosk.Recycler.Init();
            // The recycler counts before collection, the base for the expected moves.
            var before = kiosk.Recycler.GetMoneyStatus().Result.Status.PayoutStatus;

            // The calls follow the host's order: start, empty the recyclers, reset the cashbox
            // count, then finish, whose result lists what was moved.
            kiosk.Recycler.StartMoneyCollection();
            kiosk.Recycler.MoneyCollection(true).Wait();
            kiosk.Recycler.ResetCashBoxContent(new MoneyModel { Denomination = "CashBox", MoneyType = MoneyType.Money });
            var collected = kiosk.Recycler.FinishMoneyCollection().Result;

            var after = kiosk.Recycler.GetMoneyStatus().Result.Status;
            foreach (var recycler in before)
            {
                // Each recycler is expected to keep at most 5 notes. A recycler with 12 moves 7
                // and keeps 5, while one with 3 moves none.
                var moved = Math.Max(0, recycler.Count - 5);
                Assert.Equal(recycler.Count - moved, after.PayoutStatus.Single(m => m.Value == recycler.Value).Count);
                Assert.Equal(moved, collected.PayoutEmptyingResult.NotesCounts.Single(m => m.Value == recycler.Value).Count);
            }
            Assert.All(after.CashBoxStatus, m => Assert.Equal(0, m.Count));
            // Every moved note must appear in the cashbox total of the result.
            Assert.Equal(before.Sum(m => Math.Max(0, m.Count - 5)), collected.BanknotesInCashbox.Banknotes.Sum(m => m.Count));
        }

        [Fact]
        public void Money_collection_of_one_hopper_pays_out_its_coins_and_answers()
        {
            // More than 255 coins: the count goes to the hopper in two bytes.
            using var kiosk = new Kiosk(coins: true, hoppers: "UA010A:50,UA025A:50,UA050A:400,UA100A:50,UA200A:50,UA500A:50");
            kiosk.Recycler.Init();
            // This hopper entry supplies the denomination name and the starting count for the
            // collection.
            var halves = kiosk.Recycler.GetMoneyStatus().Result.Status.PayoutStatus.Single(m => m.MoneyType == MoneyType.Coin && m.Value == 50);
            kiosk.Recycler.StartMoneyCollection();

            // Asking for 300 coins, more than 255, checks that the whole count gets through; the
            // stock must drop by exactly 300.
            var collected = kiosk.Recycler.MoneyCollection(new MoneyModel { Denomination = halves.Denomination, Count = 300, Value = 50, MoneyType = MoneyType.Coin }).Result;

            Assert.Equal(halves.Denomination, collected.PayoutEmptyingResult.NotesCounts.Single().Denomination);
            Assert.Equal(halves.Count - 300, kiosk.Stock(MoneyType.Coin, 50));
        }

        [Fact]
        public void Money_uploading_counts_the_inserted_notes_in_the_available_money()
        {
            using var kiosk = new Kiosk(coins: false);
            kiosk.Recycler.Init();
            var fifties = kiosk.Stock(MoneyType.Money, 5000);
            Kiosk.InsertNotes("5000,5000");

            // The upload runs until this 3 s token ends it.
            using var uploading = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var uploaded = kiosk.Recycler.MoneyUploading(uploading.Token).Result;

            Assert.Equal(2, uploaded.InsertedMoney.Single(m => m.Value == 5000).Count);
            // Available money adds the two uploaded notes to the earlier recycler count.
            Assert.Equal(fifties + 2, uploaded.AvaliableMoney.Single(m => m.Value == 5000).Count);

            // TestDevice after an upload must not end the next one.
            kiosk.Recycler.TestDevice().Wait();
            Kiosk.InsertNotes("2000");
            using var again = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            Assert.Single(kiosk.Recycler.MoneyUploading(again.Token).Result.InsertedMoney, m => m.Value == 2000);

            // A stop request ends the notes intake: a note inserted after it stays out.
            using var stopped = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The third upload runs on another thread so that this one can raise the stop flag
            // while the upload is running.
            var third = Task.Run(() => kiosk.Recycler.MoneyUploading(stopped.Token).Result);
            Thread.Sleep(2500);
            // 2.5 s in, the static flag ends the intake; the note offered 0.5 s later must not
            // appear in the result.
            BNRMainModule.BNRMainModule.ForceStopCashReceiving = true;
            Thread.Sleep(500);
            Kiosk.InsertNotes("1000");
            Assert.Empty(third.Result.InsertedMoney);
        }

        [Fact]
        public void Money_status_lists_recyclers_hoppers_and_both_cashboxes()
        {
            using var kiosk = new Kiosk(coins: true);
            kiosk.Recycler.Init();

            var status = kiosk.Recycler.GetMoneyStatus().Result.Status;

            // Five banknote recycler entries are expected, and six coin hoppers in ascending value
            // order.
            Assert.Equal(5, status.PayoutStatus.Count(m => m.MoneyType == MoneyType.Money));
            Assert.Equal(new decimal[] { 10, 25, 50, 100, 200, 500 }, status.PayoutStatus.Where(m => m.MoneyType == MoneyType.Coin).Select(m => m.Value));
            Assert.Contains(status.CashBoxStatus, m => m.MoneyType == MoneyType.Coin);
            // The same status object was also delivered through the OnStatus callback.
            Assert.Contains(status, kiosk.Seen);
            // The BNR module's own status has one entry per logical unit.
            var units = new Mei.Bnr.Bnr().CashUnit.LogicalCashUnits;
            // Each denomination reads as the cash type's value and currency code, one per logical
            // unit, in the same order.
            Assert.Equal(units.Select(u => $"{u.CashType.Value} {u.CashType.CurrencyCode}"), new BNRMainModule.BNRMainModule(null).GetMoneyStatus().Select(m => m.Denomination));
            // Once the coin recycler is gone, the task faults with the error.
            kiosk.StopSimulator();
            // After the simulator process is killed, the task returned by GetMoneyStatus is
            // already faulted when checked.
            Assert.True(kiosk.Recycler.GetMoneyStatus().IsFaulted);
        }

        [Fact]
        public void Change_is_possible_only_while_each_minimal_set_is_in_stock()
        {
            // maxChange goes into the CpiBNR constructor. The small maximum passes the stock check
            // and the large one fails it.
            using var small = new Kiosk(coins: false, maxChange: 500);
            small.Recycler.Init();
            using var large = new Kiosk(coins: false, maxChange: 100000);
            large.Recycler.Init();

            Assert.True(small.Recycler.CheckChangePossibility().Result);
            Assert.False(large.Recycler.CheckChangePossibility().Result);
        }

        [Fact]
        public void ResetDevice_brings_a_faulty_bnr_back_online()
        {
            using var kiosk = new Kiosk(coins: true);
            kiosk.Recycler.Init();
            // Sets the simulated BNR's status to UsbOffline before the reset.
            Environment.SetEnvironmentVariable("BNR_STATUS", "UsbOffline");

            kiosk.Recycler.ResetDevice().Wait();

            Assert.Contains("Status : OnLine", kiosk.Recycler.GetInfo().Result);
            Assert.Contains("Status : True", kiosk.Recycler.GetInfo().Result);
            // A fresh BNRMainModule, sharing the module's static state, can also recover the
            // device.
            Assert.True(new BNRMainModule.BNRMainModule(null).TryRecoverDevice());
        }

        [Fact]
        public void Errors_that_the_bnr_reports_reach_GetDeviceErrors()
        {
            using var kiosk = new Kiosk(coins: false);
            kiosk.Recycler.Init();

            // An amount far beyond the stock cannot be dispensed, and the job throws.
            Assert.ThrowsAny<Exception>(() => kiosk.Recycler.Denominate(100000000));

            // The BNR's refusal is stored under its key in GetDeviceErrors.
            Assert.Contains(kiosk.Recycler.GetDeviceErrors().Result, e => e.Key == "bnr_amount_is_not_dispensable");
        }

        [Fact]
        public void Close_releases_both_devices()
        {
            using var kiosk = new Kiosk(coins: true);
            kiosk.Recycler.Init();

            // After Close, GetInfo has no status lines and TestDevice reports Offline.
            Assert.True(kiosk.Recycler.Close().Result);

            Assert.DoesNotContain("Status", kiosk.Recycler.GetInfo().Result);
            Assert.Equal(CashRecyclerConnectionStatus.Offline, kiosk.Recycler.TestDevice().Result);
        }
    }
}
