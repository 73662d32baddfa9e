/*
 * Drives a CP6000-style coin recycler over ccTalk and layers pay-in, pay-out, hopper and float
 * handling on the base coin acceptor. Init opens the connection and waits for the device to finish
 * initialising. It checks the device category, disables acceptance and reads the device's
 * identity, variable set, hopper balances and programmed coins. It then clears the money counters
 * and starts a one-second poll timer. Each poll tick parses the two-byte activity register into
 * _activityRegister and raises the fault, non-fatal fault and avalanche callbacks. MoneyInProcess
 * reads that last stored register to decide when a payment may end. Pay-out methods block by
 * polling the register until the money-out and escalator bits clear.
 */
using Microsoft.Extensions.Logging;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Connections;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices;
using Mint.Hardware.CashRecycler.CpiBNR.CR6000.Models;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Exceptions;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Mint.Hardware.CashRecycler.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;

namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000
{
    /// <summary>
    /// CP6000 High Capacity Coin Recycler. Professional dual channels acceptance recycling. Multi Hopper. High Capacity unit.
    /// </summary>
    public class CoinAcceptorExtended : CoinAcceptor
    {
        public CctalkDeviceServiceStatus ServiceStatus { get; set; }
        /// <summary>
        /// Minimal float level <br/>
        /// Default: 10 coins
        /// </summary>
        public int MinFloatLevel {get => _minFloatLevel; set => _minFloatLevel = value; }
        /// <summary>
        /// Only taken by StartCoinAcceptionProcess.
        /// </summary>
        readonly object _payinSyncTimers = new object();
        int _minFloatLevel = 10;
        /// <summary>
        /// Guards _pollTimer and serialises every poll tick, so StartPoll, EndPoll and
        /// ActivityRegisterPoll never touch the timer or the register at the same time.
        /// </summary>
        readonly object _timersSyncRoot = new object();
        /// <summary>
        /// Original audit data
        /// </summary>
        private List<CoinAuditCounter> _auditCounters { get; set; }
        /// <summary>
        /// Variables set (programmed coins count, hopperbalances count etc.)
        /// </summary>
        private BcrVariableSet VariablesSet { get; set; }
        System.Timers.Timer _payinOperationalTime;

        /// <summary>
        /// Filled by Init from HoppersNo positions, and refreshed by MoneyOutTransaction from a
        /// fixed six hoppers.
        /// </summary>
        private List<CoinHopperBalance> _hopperBalances;
        /// <summary>
        /// Set to IsProcessing at the start of MoneyInProcess and back to Idle after its final coin
        /// count.
        /// </summary>
        public DeviceTransactionStatus TransactionStatus = DeviceTransactionStatus.Idle;
        /// <summary>
        /// Each entry keeps the zero-based position it was read from. RequestCoinsInByType and
        /// RequestCoinsOutByType use that position as the index into the parsed counter list.
        /// </summary>
        List<BcrProgrammedCoin> _programmedCoins;
        /// <summary>
        /// Builds the device on a CP6000CctalkDevice: _rawDev is replaced after the base
        /// constructor, then BaseInit runs again with the same arguments.
        /// </summary>
        public CoinAcceptorExtended(byte addr, ICctalkConnection configuredConnection, Dictionary<byte, CoinTypeInfo> coins, Dictionary<byte, string> errorNames = null) :
            base(addr, configuredConnection, coins, errorNames)
        {
            _rawDev = new CP6000CctalkDevice();
            BaseInit(addr, configuredConnection, coins, errorNames);
        }

        /// <summary>
        /// Keeps whatever raw device the base constructor set up; no coin table is passed.
        /// </summary>
        public CoinAcceptorExtended(byte addr, ICctalkConnection configuredConnection) : base(addr, configuredConnection)
        {
        }

        /// <summary>
        /// Timer for sending activity register requests
        /// </summary>
        System.Timers.Timer _pollTimer;
        /// <summary>
        /// on coin accept action
        /// </summary>
        public Action<decimal> OnCoinAccept;
        /// <summary>
        /// On fatal fault event
        /// </summary>
        public Action<DeviceError> OnFatalFault;
        /// <summary>
        /// On non fatal fault event
        /// </summary>
        public Action<DeviceError> OnNonFatalFault;
        /// <summary>
        /// On show message event
        /// </summary>
        public Action<CustomWindowModel> OnShowCustomWindow;
        /// <summary>
        /// Action raises when money uploading process finished or timeout 5 seconds without a coin
        /// </summary>
        public Action<bool> CanCancelMoneyUploading;
        /// <summary>
        /// Written only by the poll tick under _timersSyncRoot. MoneyInProcess reads it through
        /// ActivityRegister without taking the lock. It is null until the first tick and after any
        /// malformed reply.
        /// </summary>
        CoinAcceptorActivityRegister _activityRegister;
        /// <summary>
        /// Remembers that the avalanche window is showing, so each window is raised only once per
        /// change of the avalanche bit.
        /// </summary>
        bool _isAvalancheDetectedCustomWindowShowed = false;

        public CoinAcceptorActivityRegister ActivityRegister { get => _activityRegister; }

        /// <summary>
        /// The steps must stay in this order. The connection is opened before any request, and the
        /// device is waited on before any command. VariablesSet must be read before
        /// RequestHoppersBalance and RequestProgramedCoins, which both return null without it.
        /// IsInitialized is set only after polling has started, so poll errors before that point
        /// are swallowed without a log entry. ignoreLastEvents is not read here.
        /// </summary>
        public void Init(bool ignoreLastEvents = false)
        {
            // Hands the logger to the raw device only when one is set, so the device's own logger
            // is not overwritten with null.
            if(Logger!= null) _rawDev.Log = Logger;
            _rawDev.Connection.Open();
            Logger?.LogInformation("[Coint acceptor] waiting recycler initialization.");
            WaitRecyclerInitialization();
            Logger?.LogInformation("[Coint acceptor] Checking device category.");
            DeviceCategory = _rawDev.CmdRequestEquipmentCategory();
            // Stops before any state-changing command if the device reports a category other than
            // coin acceptor; the message includes the reported category.
            if (DeviceCategory != CctalkDeviceTypes.CoinAcceptor)
                throw new InvalidOperationException("Connected device is not a coin acceptor. " + DeviceCategory.ToString());
            Logger?.LogInformation("[Coint acceptor] Checking inhibit status.");
            // Any nonzero inhibit status is answered by writing two 0x00 bytes, which disables
            // the acceptor until a payment enables it.
            var resCheckInhibit = (CoinAcceptorStatus)_rawDev.RequestInhibitStatus();
            if (resCheckInhibit != CoinAcceptorStatus.Disabled)
            {
                Logger?.LogInformation("[Coint acceptor] Coin acceptor enabled. disabling coin acceptor.");
                _rawDev.ModifyInhibitStatus(new byte[] { 0x00, 0x00 });
            }
            Logger?.LogInformation("[Coint acceptor] Requesting device serial.");
            SerialNumber = _rawDev.CmdGetSerial();
            Logger?.LogInformation("[Coint acceptor] Requesting manufacture id.");
            Manufacturer = _rawDev.CmdRequestManufacturerId();
            Logger?.LogInformation("[Coint acceptor] Requesting product code.");
            ProductCode = _rawDev.CmdRequestProductCode();
            Logger?.LogInformation("[Coint acceptor] Requesting variables set.");
            VariablesSet = RequestVariableSet();
            Logger?.LogInformation("[Coint acceptor] Requesting hoppers balance.");
            _hopperBalances = RequestHoppersBalance();
            Logger?.LogInformation("[Coint acceptor] Requesting programmed coins.");
            _programmedCoins = RequestProgramedCoins();
            // The device byte and fault code from the error status are put into the exception
            // message.
            var resCheckErrorStatus = RequestErrorStatus();
            if (!CheckErrorStatus(resCheckErrorStatus))
                throw new BcrErrorStatusException(String.Format("[Coin acceptor] Error: {0} - {1}", resCheckErrorStatus.device, resCheckErrorStatus.faultCode));
            // A nonzero MoneyIn at start-up is left over from an earlier transaction. It is only
            // logged, and ClearMoneyCounters below then clears it.
            var pendingAmount = _rawDev.RequestMoneyIn();
            if (pendingAmount > 0)
            {
                Logger?.LogWarning("[Coin acceptor] Power fail detected during last transaction.");
            }
            // The device's verification of the previous pay-out is only logged. ClearMoneyCounters
            // below then resets the counters for the new session.
            var res = _rawDev.VerifyMoneyOut();
            if(res.UnpaidAmount > 0)
            {
                Logger?.LogWarning($"[CoinAcceptor] unpaid amound during last transaction. unpaid amount: {res.UnpaidAmount}");
            }
            _rawDev.ClearMoneyCounters();
            StartPoll();
            IsInitialized = true;
        }
        /// <summary>
        /// Throws if a timer already exists; call EndPoll first. It also throws if the connection
        /// is closed, so Init must have opened it. Ticks fire about every 1000 ms on a thread-pool
        /// thread.
        /// </summary>
        public void StartPoll()
        {
            if (_pollTimer != null) throw new InvalidOperationException("Stop polling first");

            lock (_timersSyncRoot)
            {

                if (!_rawDev.Connection.IsOpen()) throw new InvalidOperationException("Init first");
                _pollTimer = new System.Timers.Timer(1000);
                _pollTimer.AutoReset = true;

                _pollTimer.Elapsed += ActivityRegisterPoll;
                _pollTimer.Start();

            }

        }
        /// <summary>
        /// Returns at once when polling was never started or is already stopped, so calling it
        /// twice has no effect. Under the lock the handler is detached and the timer is stopped,
        /// disposed and nulled.
        /// </summary>
        public void EndPoll()
        {
            if (_pollTimer == null) return;

            lock (_timersSyncRoot)
            {
                _pollTimer.Elapsed -= ActivityRegisterPoll;
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }

        }
        /// <summary>
        /// Static, so it is shared by every instance. MoneyInProcess measures the 5-second quiet
        /// period from it. While it holds its default DateTime.MinValue, the elapsed time is always
        /// far above 5 seconds.
        /// </summary>
        public static DateTime LastCoinAcceptionDate;
        /// <summary>
        /// Runs on the timer thread while holding _timersSyncRoot, so a slow device reply delays
        /// the next tick rather than overlapping it.
        /// </summary>
        private void ActivityRegisterPoll(object sender, EventArgs e)
        {
            lock (_timersSyncRoot)
            {
                try
                {
                    // Any exception in a tick is logged while the device is initialized and does not
                    // stop later polls.
                    try
                    {
                        var activityRegisterData = _rawDev.RequestActivityRegister();
                        _activityRegister = TryParseActivityRegisterData(activityRegisterData);
                        // A null register from a malformed reply throws here. The inner catch
                        // handles that, and the tick then raises no events.
                        if (_activityRegister.FaultDetected)
                        {
                            // Each fault bit triggers its own error-status request. The callback
                            // fires again on every tick while the bit stays set, because there is
                            // no edge check as there is for avalanche.
                            var errorStatus = RequestErrorStatus();
                            Logger?.LogError("[Coin acceptor] Bcr fault. Device : " + errorStatus.device.ToString() + ". Fault : " + errorStatus.faultCode.ToString());
                            OnFatalFault?.Invoke(new DeviceError
                            {
                                CreatedAt = DateTime.Now,
                                Description = "Bcr fault. Device : " + errorStatus.device.ToString() + ". Fault : " + errorStatus.faultCode.ToString(),
                                DeviceType = DeviceType.CashRecycler,
                                ErrorType = ErrorType.Error,
                                Key = "bcr_" + errorStatus.device.ToString() + "_" + errorStatus.faultCode.ToString()
                            });
                        }
                        if (_activityRegister.NonFatalFaultDetected)
                        {
                            var errorStatus = RequestErrorStatus();
                            OnNonFatalFault?.Invoke(new DeviceError
                            {
                                CreatedAt = DateTime.Now,
                                Description = "Bcr non-fatal fault. Device : " + errorStatus.device.ToString() + ". Fault : " + errorStatus.faultCode.ToString(),
                                DeviceType = DeviceType.CashRecycler,
                                ErrorType = ErrorType.Warning,
                                Key = "bcr_nonfatal_" + errorStatus.device.ToString() + "_" + errorStatus.faultCode.ToString()
                            });
                        }
                        CheckAvalancheDetected();
                    }
                    catch (Exception ex)
                    {
                        // Errors while IsInitialized is false are dropped silently, so failures
                        // before Init completes leave no log entry.
                        if (IsInitialized) Logger?.LogError(ex, "[Coin acceptor] Activity register poll error. " + ex.Message);
                    }
                }
                finally
                {
                    // Restart the timer only if it is still the current one and this tick came
                    // from it. EndPoll sets _pollTimer to null under the same lock, so a tick that
                    // finishes late never restarts a timer that has been disposed.
                    if (_pollTimer != null && sender == _pollTimer) _pollTimer.Start();
                }
            }
        }

        /// <summary>
        /// Reacts only to changes in the avalanche bit. Going from clear to set shows the avalanche
        /// window and sets the flag; going from set to clear shows the cleared window and resets
        /// the flag. While the bit stays the same, nothing is raised.
        /// </summary>
        void CheckAvalancheDetected()
        {
            if (_activityRegister.AvalancheDetected && !_isAvalancheDetectedCustomWindowShowed)
            {
                Logger?.LogWarning("[Bcr coin acceptor] Avalanche condition detected.");
                _isAvalancheDetectedCustomWindowShowed = true;
                OnShowCustomWindow?.Invoke(new CustomWindowModel
                {
                    AnswerRequired = false,
                    AuthorizationRequired = false,
                    Caption = "Bcr avalanche condition is detected",
                    Type = CustomWindowInputType.Text,
                    Reason = "Bnr avalanche condition is detected",
                    Text = "Зачекайте завершення обрахунку монет та вікриття прийомної заслонки, після цього закрийте вікно."
                });
            }
            else if (!_activityRegister.AvalancheDetected && _isAvalancheDetectedCustomWindowShowed)
            {
                Logger?.LogWarning("[Bcr coin acceptor] Avalanche condition cleaned.");
                OnShowCustomWindow?.Invoke(new CustomWindowModel
                {
                    AnswerRequired = false,
                    AuthorizationRequired = false,
                    Caption = "Bcr avalanche condition cleaned",
                    Type = CustomWindowInputType.Text,
                    Reason = "Bnr avalanche condition cleaned",
                    Text = "Avalanche condition clean. Close the windows and continue coins processing."
                });
                _isAvalancheDetectedCustomWindowShowed = false;
            }
        }

        /// <summary>
        /// Asks the device for each coin position 0 to CointsRecognizedNo−1. Positions whose reply
        /// is the six-dot string are left out, so the list can be shorter than the count. For
        /// example, with 4 positions where position 2 replies "......", the list holds positions 0,
        /// 1 and 3.
        /// </summary>
        private List<BcrProgrammedCoin> RequestProgramedCoins()
        {
            if (VariablesSet == null) return null;
            var result = new List<BcrProgrammedCoin>();
            for (int i = 0; i < VariablesSet.CointsRecognizedNo; i++)
            {
                var coin = RequestCoinId(i);
                if (coin != null)
                    result.Add(coin);
            }
            return result;
        }

        /// <summary>
        /// Hopper positions are one-based: with HoppersNo = 3, hoppers 1, 2 and 3 are requested in
        /// that order.
        /// </summary>
        private List<CoinHopperBalance> RequestHoppersBalance()
        {
            if (VariablesSet == null) return null;
            var result = new List<CoinHopperBalance>();

            for (int hopperPosition = 1; hopperPosition < VariablesSet.HoppersNo + 1; hopperPosition++)
            {
                result.Add(RequestHopperBalance(hopperPosition));
            }
            return result;
        }

        private BcrProgrammedCoin RequestCoinId(int coinPosition)
        {
            // The int position is cast to byte; positions above 255 wrap.
            var data = _rawDev.RequestCoinId((byte)coinPosition);
            if (data != "......")
                return new BcrProgrammedCoin
                {
                    Position = coinPosition,
                    Name = data
                };
            else return null;
        }

        /// <summary>
        /// The reply's byte 0 is the device and byte 1 the fault code. Both are cast to enums
        /// without a range check, so undefined values pass through as plain numbers.
        /// </summary>
        private BcrErrorStatusModel RequestErrorStatus()
        {
            var res = _rawDev.RequestErrorStatus();
            return new BcrErrorStatusModel
            {
                device = (BcrErrorStatusDevice)res[0],
                faultCode = (BcrErrorStatusFaultCode)res[1]
            };
        }

        private bool CheckErrorStatus(BcrErrorStatusModel model)
        {
            return true;
        }

        /// <summary>
        /// Sends activity-register requests back to back with a 10 ms pause until the
        /// ChargerInitialising bit (bit 6 of byte 0) is clear. It has no timeout, so it blocks Init
        /// for as long as the device stays initialising.
        /// </summary>
        void WaitRecyclerInitialization()
        {
            var status = true;
            while (status)
            {
                var res = RequestActivityRegister();
                status = res.ChargerInitialising;
                Thread.Sleep(10);
            }
        }
        void WaitProcessingMoneyInStatusClear()
        {
            var status = true;
            while (status)
            {
                status = _activityRegister?.ProcessingMoneyIn == true;
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Request current Money In value
        /// </summary>
        /// <returns>Current Money In value</returns>
        public int RequestMoneyIn()
        {
            return _rawDev.RequestMoneyIn();
        }

        public void CmdSimplePoll()
        {
            _rawDev.CmdSimplePoll();
        }

        /// <summary>
        /// Perform self check
        /// </summary>
        public string PerformSelfCheck()
        {
            // BitConverter.ToString returns the raw self-check bytes as hyphen-separated hex, for
            // example "00-1A".
            return BitConverter.ToString(_rawDev.PerformSelfCheck());
        }

        /// <summary>
        /// Returns null when the device gives no data. Otherwise it maps each programmed coin's
        /// name to the counter at that coin's position. This requires Init to have filled
        /// _programmedCoins, and needs the reply to hold at least position+1 counters.
        /// </summary>
        public List<CoinCount> RequestCoinsInByType()
        {
            var res = _rawDev.RequestCoinsInByType();
            if (res == null) return null;
            var counts = ParseCoinCountData(res);
            var result = new List<CoinCount>();
            foreach (var item in _programmedCoins)
            {
                result.Add(new CoinCount { CoinType = item.Name, Count = counts[item.Position] });
            }
            return result;
        }

        /// <summary>
        /// Same mapping as RequestCoinsInByType, applied to the coins-out counters.
        /// </summary>
        public List<CoinCount> RequestCoinsOutByType()
        {
            var res = _rawDev.RequestCoinsOutByType();
            if (res == null) return null;
            var counts = ParseCoinCountData(res);
            var result = new List<CoinCount>();
            foreach (var item in _programmedCoins)
            {
                result.Add(new CoinCount { CoinType = item.Name, Count = counts[item.Position] });
            }
            return result;
        }
        /// <summary>
        /// Splits the reply into two-byte counters read with BitConverter.ToInt16, which uses the
        /// host's byte order. On a little-endian host, {0x05,0x00,0x0A,0x01} gives [5, 266]. An odd
        /// trailing byte is ignored, and counters above 32767 come back negative.
        /// </summary>
        private List<int> ParseCoinCountData(byte[] data)
        {
            var resultList = new List<int>();
            for (int i = 0; i < data.Length / 2; i++)
            {
                var countableBytes = data.Skip(i * 2).Take(2).ToArray();
                resultList.Add(BitConverter.ToInt16(countableBytes, 0));
            }
            return resultList;
        }

        /// <summary>
        /// clear the money
        /// </summary>
        public void ClearMoneyCounter()
        {
            _rawDev.ClearMoneyCounters();
        }
        public bool PurgeHopper(int hopperNo, int count)
        {
            // Convert.ToByte throws OverflowException for a hopper number or count outside 0–255.
            // A purge of 300 coins has to be split by the caller.
            return PurgeHopper(Convert.ToByte(hopperNo), Convert.ToByte(count));
        }

        public bool PurgeHopper(byte hopperNo, byte count)
        {
            var res =_rawDev.PurgeHopper(hopperNo, count);
            return true;
        }

        /// <summary>
        /// Disperse accepted coins
        /// </summary>
        /// <param name="acceptedCoinList">List of coins for dispersing</param>
        public void DispenseAcceptedCoins(List<CoinAcceptorCoinEventArgs> acceptedCoinList)
        {
            // Sends one purge per route path, with that group's coin count. For example, three
            // coins routed to 2 and one routed to 4 give PurgeHopper(2, 3) and PurgeHopper(4, 1).
            var groupedList = acceptedCoinList.GroupBy(c => c.RoutePath);
            foreach (var item in groupedList)
            {
                var success = PurgeHopper(item.Key, item.ToList().Count);
                if (!success)
                {
                    RaiseInvokeErrorEvent(new CoinAcceptorErrorEventArgs(CoinAcceptorErrors.DispenseFailed, "[DispenseAcceptedCoins] Error during dispensing coins."));
                }
            }
        }
        /// <summary>
        /// Execute any command in hex
        /// </summary>
        /// <param name="header">Header in hex</param>
        /// <returns>Command answer</returns>
        public byte[] ExecuteCommand(in int header)
        {
            // The header must fit in one byte; larger or negative values throw OverflowException
            // before anything is sent.
            return _rawDev.ExecuteCommand(Convert.ToByte(header));
        }

        /// <summary>
        /// Set master inhibit
        /// </summary>
        /// <param name="status">Master inhibit status</param>
        /// <returns>Master inhibit status</returns>
        public byte[] SetMasterInhibitStatus(int status)
        {
            return _rawDev.SetMasterInhibitStatus(status);
        }

        public void SetPeriferalDeviceMaster(byte[] data)
        {
            _rawDev.SetPeriferalDeviceMaster(data);
        }

        /// <summary>
        /// Request last coin acceptor events
        /// </summary>
        /// <returns>Coin acceptor activity register</returns>
        public CoinAcceptorActivityRegister RequestActivityRegister()
        {
            // Queries the device directly rather than returning the value the poll timer stored.
            // It is not taken under _timersSyncRoot, so it can run while a poll tick is also
            // talking to the device.
            var result = _rawDev.RequestActivityRegister();
            
            return TryParseActivityRegisterData(result);
        }

        /// <summary>
        /// Returns null for any reply that is not exactly two bytes, and for a null reply, whose
        /// exception is caught. Bits are read from the least significant end: byte 0 = 0x44 sets
        /// bit 2 (ProcessingMoneyIn) and bit 6 (ChargerInitialising), and nothing else.
        /// </summary>
        private CoinAcceptorActivityRegister TryParseActivityRegisterData(byte[] data)
        {
            try
            {
                if (data.Length != 2)
                    return null;
                var ar = new CoinAcceptorActivityRegister();
                ar.SingulatorRunning = GetBit(data[0], 0);
                ar.EscalatorRunning = GetBit(data[0], 1);
                ar.ProcessingMoneyIn = GetBit(data[0], 2);
                ar.ProcessingMoneyOut = GetBit(data[0], 3);
                ar.FaultDetected = GetBit(data[0], 4);
                ar.AvalancheDetected = GetBit(data[0], 5);
                ar.ChargerInitialising = GetBit(data[0], 6);
                ar.EntryFlapOpen = GetBit(data[0], 7);
                ar.ContinuousRejects = GetBit(data[1], 0);
                ar.HopperConfigurationChange = GetBit(data[1], 1);
                ar.RejectDivertActive = GetBit(data[1], 2);
                ar.ExitCupFull = GetBit(data[1], 3);
                ar.NonFatalFaultDetected = GetBit(data[1], 4);
                ar.Reserved = GetBit(data[1], 5);
                ar.ReservedChargerTestMode = GetBit(data[1], 6);
                ar.ReservedDebugConsoleOutputReady = GetBit(data[1], 7);
                return ar;
            }
            catch(Exception)
            {
                Logger?.LogError("[Cr6000 coin acceptor] Error during parsing activity register data");
                return null;
            }
        }

        /// <summary>
        /// Bit 0 is the least significant bit: GetBit(0x20, 5) is true and GetBit(0x20, 4) is
        /// false.
        /// </summary>
        public static bool GetBit(byte b, int bitNumber)
        {
            return (b & (1 << bitNumber)) != 0;
        }

        public void AcceptAmount()
        {
            StartCoinAcceptionProcess();
        }

        private void StartCoinAcceptionProcess()
        {
            lock (_payinSyncTimers)
            {
            }
        }

        /// <summary>
        /// Reads a fresh register from the device instead of the polled one. A malformed reply
        /// gives null, which GetTransactionStatus does not accept.
        /// </summary>
        private BcrTransactionStatus CheckProcessingMoneyInStatus()
        {
            byte[] result = _rawDev.RequestActivityRegister();
            var activityRegister = TryParseActivityRegisterData(result);
            return GetTransactionStatus(activityRegister);
        }
        /// <summary>
        /// The branch order matters. Flap open with singulator, escalator and money-in all active
        /// gives ChangeOutputFlapOpen; flap open in any other state gives TransactionStart. With
        /// the flap closed, singulator and escalator running while money-in is clear gives
        /// CoinsCalculationPhase, and everything else is Idle.
        /// </summary>
        private BcrTransactionStatus GetTransactionStatus(CoinAcceptorActivityRegister activityRegister)
        {
            if (activityRegister.EntryFlapOpen == true && activityRegister.SingulatorRunning == true
                && activityRegister.EscalatorRunning == true && activityRegister.ProcessingMoneyIn == true)
                return BcrTransactionStatus.ChangeOutputFlapOpen;
            else if (activityRegister.EntryFlapOpen == true)
                return BcrTransactionStatus.TransactionStart;
            else if (activityRegister.SingulatorRunning == true && activityRegister.EscalatorRunning == true && activityRegister.ProcessingMoneyIn == false)
                return BcrTransactionStatus.CoinsCalculationPhase;
            else
                return BcrTransactionStatus.Idle;
        }

        /// <summary>
        /// Money in process
        /// </summary>
        /// <param name="paymentFinishToken">Payment finished cancellation token</param>
        /// <param name="paymentCancellationToken">Payment cancellation token</param>
        /// <returns>Coins in by types</returns>
        public List<CoinCount> MoneyInProcess(CancellationToken paymentFinishToken, CancellationToken? paymentCancellationToken = null)
        {
            // Logger is used without a null check here, so it must be set before calling.
            Logger.LogInformation("[CR6000 Coin acceptor] Starting money in process.");
            Logger.LogInformation("[CR6000 Coin acceptor] Requesting coins by type.");
            _rawDev.EnableCoinValidator();
            TransactionStatus = DeviceTransactionStatus.IsProcessing;
            // Starts as true, so the first pass raises CanCancelMoneyUploading(false) only if a
            // coin arrived within the last 5 seconds.
            var canCancel = true;
            
            while (true)
            {
                // The callback fires only on a change. A coin at time t raises false on the next
                // pass, and a pass more than 5 seconds after t raises true.
                var canCancelNow = (DateTime.Now - LastCoinAcceptionDate).TotalSeconds > 5;
                if (canCancel != canCancelNow)
                {
                    canCancel = (DateTime.Now - LastCoinAcceptionDate).TotalSeconds > 5;
                    CanCancelMoneyUploading?.Invoke(canCancel);
                }
                // A cancelled payment ends only once the singulator has stopped or no coin has
                // arrived for 5 seconds. This lets coins that are already moving be counted.
                // ActivityRegister is the value the poll timer last stored; a null one (a malformed
                // reply) does not count as a stopped singulator.
                if (paymentCancellationToken.HasValue && paymentCancellationToken.Value.IsCancellationRequested
                        && (ActivityRegister?.SingulatorRunning == false || (DateTime.Now - LastCoinAcceptionDate).TotalSeconds > 5))
                {
                    Logger?.LogWarning("[CR6000 Coin acceptor] Pay-in process was cancelled.");
                    break;
                }
                // A finished payment uses the same stop rule as a cancelled one. Cancellation is
                // checked first, so when both tokens are set, the cancellation is what gets
                // logged.
                if (paymentFinishToken.IsCancellationRequested && (ActivityRegister?.SingulatorRunning == false || (DateTime.Now - LastCoinAcceptionDate).TotalSeconds > 5))
                {
                    Logger?.LogInformation("[CR6000 Coin acceptor] Payment process finished");
                    break;
                }
                var processingMoneyInStatus = CheckProcessingMoneyInStatus();
                Console.WriteLine($"TRANSACTION STATUS: {processingMoneyInStatus}!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                // While the flap-open state lasts, the current MoneyIn counter is read and raised
                // every 200 ms pass. Handlers can therefore get the same amount several times and
                // should treat it as a running total.
                if (processingMoneyInStatus == BcrTransactionStatus.ChangeOutputFlapOpen)
                {


                    var amount = RequestMoneyIn();
                    OnCoinAccept?.Invoke(amount);
                }


                Thread.Sleep(200);
            }


            Logger?.LogInformation("[CR6000 Coin acceptor] Disabling coin validator.");
            // Acceptance is turned off first, then a fixed 2-second pause gives coins still moving
            // time to be counted before the per-type counters are read.
            _rawDev.DisableCoinValidator();
            Logger?.LogInformation("[CR6000 Coin acceptor] Waiting money in status clear.");
            Logger?.LogInformation("[CR6000 Coin acceptor] Waiting singulator status clear.");
            Thread.Sleep(2000);
            var coinsByType = RequestCoinsInByType();
            TransactionStatus = DeviceTransactionStatus.Idle;
            return coinsByType;
        }

        /// <summary>
        /// Rollback transaction to coin in by types
        /// </summary>
        public void RollBackTransaction()
        {
            var currentAccepted = RequestMoneyIn();
            Logger?.LogWarning($"[CR6000 Coin acceptor] Accepted amount : {currentAccepted}");
            var res = MoneyOutTransaction(currentAccepted);
            Logger?.LogWarning($"[Cr6000 coin acceptor] Rollback result. Paid amount: {res.PaidAmount}, unpaid amount: {res.UnpaidAmount}");
        }

        /// <summary>
        /// Rollback transaction to coin in by types
        /// </summary>
        /// <param name="currentCoinsInByType">Coins count in by types</param>
        public void RollbackTransaction(List<CoinCount> currentCoinsInByType)
        {
        }

        private List<CoinCount> GetCoinsDifference(List<CoinCount> initialCoinsInByType, List<CoinCount> currentCoinsInByType)
        {
            var result = new List<CoinCount>();
            foreach (var coin in currentCoinsInByType)
            {
                var initialCoin = initialCoinsInByType.FirstOrDefault(c => c.CoinType == coin.CoinType);
                if (initialCoin == null) continue;
                var diff = coin.Count - initialCoin.Count;
                if (diff < 0) throw new System.IO.InvalidDataException("Wrong coins counter");
                if (diff > 0)
                    result.Add(new CoinCount(coin.CoinType, diff));
            }
            return result;
        }

        /// <summary>
        /// The order is: command the pay-out, block until the money-out bit clears, read the
        /// device's paid and unpaid figures, then refresh _hopperBalances from all six hoppers. The
        /// wait's result is not checked, so after a fault the verification is still read and
        /// returned.
        /// </summary>
        public MoneyOutVerifyModel MoneyOutTransaction(int amount)
        {
            Logger.LogInformation($"[MoneyOutTransaction] PayMoneyOut");
            _rawDev.PayMoneyOut(amount);
            Logger.LogInformation($"[MoneyOutTransaction] PayMoneyOut finished");
            Logger.LogInformation($"[MoneyOutTransaction] WaitProcessingMoneyOutStatusClear");
            WaitProcessingMoneyOutStatusClear();
            Logger.LogInformation($"[MoneyOutTransaction] WaitProcessingMoneyOutStatusClear finished {DateTime.Now}");
            Logger.LogInformation($"[MoneyOutTransaction] VerifyMoneyOut");
            var res = _rawDev.VerifyMoneyOut();
            Logger.LogInformation($"[MoneyOutTransaction] VerifyMoneyOut finished");
            if (res.UnpaidAmount != 0)
            {
                Logger?.LogWarning($"[Coin acceptor] Unpaid amount during transaction: {res.UnpaidAmount}");
            }
            Logger.LogInformation($"[MoneyOutTransaction] RequestAllHoppersBalances");
            _hopperBalances = RequestAllHoppersBalances();
            Logger.LogInformation($"[MoneyOutTransaction] RequestAllHoppersBalances finished");
            return res;
        }

        /// <summary>
        /// Polls with no pause until the escalator bit clears. A fault bit stops it early with an
        /// error event and false. A null register from a malformed reply throws.
        /// </summary>
        private bool WaitEscalatorRunningFinish()
        {
            Logger.LogInformation($"[WaitEscalatorRunningFinish] Started");
            var escalatorRunning = true;
            while (escalatorRunning)
            {
                var res = RequestActivityRegister();
                if (res.FaultDetected)
                {
                    Logger.LogInformation($"[WaitEscalatorRunningFinish] ERROR!!!!!");
                    RaiseInvokeErrorEvent(new CoinAcceptorErrorEventArgs(CoinAcceptorErrors.Strimming, "Fault error occured"));
                    return false;
                }
                escalatorRunning = res.EscalatorRunning;
            }
            Logger.LogInformation($"[WaitEscalatorRunningFinish] Finidhed");
            return true;
        }

        public MoneyOutVerifyModel MoneyOutTransaction(List<CoinCount> amount)
        {
            _rawDev.ClearMoneyCounters();
            var res = WaitSingulatorStatusClear();
            if (!res)
            {
                Logger.LogError("[CR6000 coin acceptor] Singulator stopping error");
                return null;
            }
            WaitProcessingMoneyOutStatusClear();
            return new MoneyOutVerifyModel(1, 2, 3);
        }

        /// <summary>
        /// Wait until status is "processing money out"
        /// </summary>
        private bool WaitProcessingMoneyOutStatusClear()
        {
            var status = true;
            Logger.LogError($"[WaitProcessingMoneyOutStatusClear] Start");
            int count = 0;
            while (status)
            {
                
                count++;
                var res = RequestActivityRegister();
                if (res.FaultDetected)
                {
                    Logger.LogError($"[WaitProcessingMoneyOutStatusClear] Fault detected");
                    Logger.LogError($"[WaitProcessingMoneyOutStatusClear] Counter: {count}");
                    RaiseInvokeErrorEvent(new CoinAcceptorErrorEventArgs(CoinAcceptorErrors.Strimming, "Fault error occured"));
                    return false;
                }
                status = res.ProcessingMoneyOut;
            }
            Logger.LogError($"[WaitProcessingMoneyOutStatusClear] Counter: {count}");
            Logger.LogError($"[WaitProcessingMoneyOutStatusClear] Finished");
            return true;
        }

        /// <summary>
        /// Wait until the singulator stops running
        /// </summary>
        private bool WaitSingulatorStatusClear()
        {
            var status = true;
            Logger.LogError($"[WaitSingulatorStatusClear] Start");
            int count = 0;
            while (status)
            {
                count++;
                var res = RequestActivityRegister();
                if (res.FaultDetected)
                {
                    Logger.LogError($"[WaitSingulatorStatusClear] Fault detected");
                    Logger.LogError($"[WaitSingulatorStatusClear] Counter: {count}");
                    RaiseInvokeErrorEvent(new CoinAcceptorErrorEventArgs(CoinAcceptorErrors.Strimming, "Fault error occured"));
                    return false;
                }
                status = res.SingulatorRunning;
            }
            Logger.LogError($"[WaitSingulatorStatusClear] Finished");
            return true;
        }

        public void CoinAudit()
        {
            var hopperBalances = RequestAllHoppersBalances();
            var cashboxValue = RequestCashboxValue();
        }

        private int RequestCashboxValue()
        {
            return _rawDev.RequestCashBoxValue();
        }

        /// <summary>
        /// Request all hopper balances
        /// </summary>
        /// <returns>List of hopper balances</returns>
        public List<CoinHopperBalance> RequestAllHoppersBalances()
        {
            var result = new List<CoinHopperBalance>();
            for (int i = 1; i <= 6; i++)
                result.Add(RequestHopperBalance(i));
            return result;
        }

        /// <summary>
        /// Request hopper balance
        /// </summary>
        /// <param name="hopperNo">Hopper number from 1 to 6</param>
        private CoinHopperBalance RequestHopperBalance(int hopperNo)
        {
            return _rawDev.RequestHopperBalance(hopperNo);
        }

        /// <summary>
        /// Request audit counter
        /// </summary>
        /// <param name="auditIndex">Audit index</param>
        /// <param name="counterIndex">Counter index (0 - 146)</param>
        private CoinAuditCounter RequestAuditCounter(int auditIndex, int counterIndex)
        {
            return _rawDev.RequestAuditCounter(auditIndex, counterIndex);
        }

        /// <summary>
        /// Money uploading
        /// </summary>
        /// <param name="cancellationToken">Cancellation token for stopping uploading</param>
        public void MoneyUploading(CancellationToken cancellationToken, int bulkMode)
        {
            while (true)
            {
                var coins = RequestCoinsInByType();
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                Thread.Sleep(50);
            }
            _rawDev.ExitBulkRefillMode();
        }

        private BcrVariableSet RequestVariableSet()
        {
            // Reply byte 0 is the number of recognised coin positions, byte 1 the number of
            // hoppers and byte 2 the refill mode.
            var res = _rawDev.RequestVariableSet();
            return new BcrVariableSet
            {
                CointsRecognizedNo = res[0],
                HoppersNo = res[1],
                RefillMode = res[2]
            };
        }

        /// <summary>
        /// Blocks until the money-out bit clears and then until the escalator stops. Both waits run
        /// even if the first one saw a fault.
        /// </summary>
        public void DispenseHopperPattern(in int hopperNo, in int count)
        {
            _rawDev.DispenseHopperPattern(hopperNo, count);
            
            WaitProcessingMoneyOutStatusClear();
            WaitEscalatorRunningFinish();
        }

        /// <summary>
        /// With toFloat, each hopper keeps MinFloatLevel coins: a hopper with 25 coins and a level
        /// of 10 dispenses 15, and one with 10 or fewer dispenses none. Without toFloat, every
        /// non-empty hopper is emptied. The result lists only hoppers that dispensed. After each
        /// hopper, including skipped ones, it waits for money out to clear and then pauses 200 ms.
        /// </summary>
        public List<MoneyModel> DispenseAllHoppers(bool toFloat)
        {
            var result = new List<MoneyModel>();
            var res = RequestHoppersBalance();
            foreach (var item in res)
            {
                Logger?.LogInformation($"[Bcr coin acceptor] Dispensing {item.Count} {item.CoinIdentifier} coins from {item.HopperNo} hopper");
                if (toFloat && item.Count > _minFloatLevel)
                {

                    var hopperNo = item.HopperNo;
                    var count = item.Count -  _minFloatLevel;
                    DispenseHopperPattern(in hopperNo, in count);
                    result.Add(new MoneyModel
                    {
                        Count = item.Count - _minFloatLevel,
                        Denomination = item.CoinIdentifier,
                        MoneyType = MoneyType.Coin,
                        Value = GetCoinValue(item.CoinIdentifier)
                    });
                }
                else if (!toFloat && item.Count > 0)
                {

                    var hopperNo = item.HopperNo;
                    var count = item.Count;
                    DispenseHopperPattern(in hopperNo, in count);
                    result.Add(new MoneyModel
                    {
                        Count = item.Count,
                        Denomination = item.CoinIdentifier,
                        MoneyType = MoneyType.Coin,
                        Value = GetCoinValue(item.CoinIdentifier)
                    });
                }
                WaitProcessingMoneyOutStatusClear();
                Thread.Sleep(200);
            }
            return result;
        }

        /// <summary>
        /// Reads characters 3 to 5 of the identifier, so "XX0.5Y" gives "0.5" and 0.5.
        /// decimal.Parse uses the current culture's decimal separator. An identifier shorter than 5
        /// characters, or non-numeric characters there, makes it throw FormatException.
        /// </summary>
        private decimal GetCoinValue(string coinIdentifier)
        {
            //coinIdentifier start with two numbers - euro code, so the next three simbols is currency value
            var value = new string(coinIdentifier.Skip(2).Take(3).ToArray());
            return decimal.Parse(value, System.Globalization.NumberStyles.AllowDecimalPoint);
        }

        public int RequestCashBoxValue()
        {
            return _rawDev.RequestCashBoxValue();
        }

        public void ModifyCashboxValue(int value)
        {
            _rawDev.ModifyCashboxValue(value);
        }

        public void ModifyHopperBalance(int hopperNo, int count)
        {
            _rawDev.ModifyHopperBalance(hopperNo, count);
        }

        /// <summary>
        /// Reads the first two bytes of the reply as a signed 16-bit value in host byte order. On a
        /// little-endian host, {0xF4,0x01} gives 500.
        /// </summary>
        public int RequestHopperCapacity(int hopperNo)
        {
            var res = _rawDev.RequestHopperCapacity(hopperNo);
            return BitConverter.ToInt16(res, 0);
        }

    }
}
