/*
 * Drives a coin recycler on an RS-232 port through a CoinAcceptorExtended device that is created
 * on first use, and offers coin intake, payout, hopper and cashbox operations. The CoinAcceptor
 * property builds the device through CreateCoinAcceptor, which opens the port, parses the coin
 * config word, wires device events to the public callbacks and runs Init. DisposeCoinAcceptor
 * closes the device and nulls the field, so the next access builds a new one. Most operations run
 * under one static lock, so device commands do not interleave. Hopper views come from parsing each
 * hopper's coin identifier string.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Connections;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices;
using Mint.Hardware.CashRecycler.CpiBNR.CR6000.Interfaces;
using Mint.Hardware.CashRecycler.CpiBNR.CR6000.Models;
using System.Linq;
using System.Threading;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Exceptions;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Mint.Hardware.CashRecycler.Entities.Models;
using Mint.Hardware.CashRecycler.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities;
using Newtonsoft.Json;

namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000
{
    /// <summary>
    /// Implements ICoinRecycler. A device is built from the port name, config word and device
    /// number held here. _isInitialized is true only after a full successful creation.
    /// </summary>
    public class CP60000CoinRecycler : ICoinRecycler
    {
        #region Private fields

        private CoinAcceptorExtended _coinAcceptor;
        private Action<string> HostErrorMessageAcceptor;
        /// <summary>
        /// Last running total passed to OnCoinAccept. It is reset to zero with the device's money
        /// counter, so the next nonzero total always reaches the callback.
        /// </summary>
        private decimal _coinCounter;
        private string _portName;
        private string _coinConfig;
        private byte _deviceNumber;
        /// <summary>
        /// Set only at the end of a successful CreateCoinAcceptor and cleared on disposal.
        /// AcceptAmount and RequestMoneyIn do nothing while it is false.
        /// </summary>
        private bool _isInitialized;

        #endregion

        #region Public fields

        public string DeviceName = "Bcr";
        public ILogger Logger;
        public Action<decimal> OnCoinAccept;
        public Action<DeviceError> OnFatalFault;
        public Action<DeviceError> OnNonFatalFault;
        public Action<CustomWindowModel> OnShowCustomWindow;

        #endregion

        /// <summary>
        /// Reading creates the device when none exists and then always waits one second, even when
        /// creation failed. After a failure the getter returns null, and the next read tries again.
        /// </summary>
        public CoinAcceptorExtended CoinAcceptor
        {
            get
            {
                if (_coinAcceptor == null)
                {
                    TryCreateCoinAcceptor();
                    Task.Delay(1000).Wait();
                }

                return _coinAcceptor;
            }
            set
            {
                // The old device's connection is closed and disposed before the new value is
                // stored, so two devices never hold the port at once. Errors here only go to the
                // console, and the assignment still happens.
                try
                {
                    if (_coinAcceptor?.Connection != null)
                    {
                        _coinAcceptor?.Connection?.Close();
                        _coinAcceptor?.Connection?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"CoinAcceptor set exception {ex.Message}");
                }
                _coinAcceptor = value;
            }
        }

        private int _multiplier = 100;

        private int _maxCashBoxCapacity = 1600;

        private int _maxHopperCapacity = 200;

        private int _minFloatLevel = 10;

        private int Multiplier = 100;

        private ConnectionRs232 _connection;

        #region Constuctor

        /// <summary>
        /// Only stores settings. No port is opened until Init or the first use of CoinAcceptor.
        /// </summary>
        public CP60000CoinRecycler( string portName, string coinConfig, byte deviceNumber, int minFloatLevel)
        {
            _portName = portName;
            _coinConfig = coinConfig;
            _deviceNumber = deviceNumber;
            _minFloatLevel = minFloatLevel;
            _isInitialized = false;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns false when creation or both Init attempts fail. With ignoreLastEvents true, the
        /// first Init is also told to ignore pending events.
        /// </summary>
        public bool Init(bool ignoreLastEvents = false)
        {
            return TryCreateCoinAcceptor(ignoreLastEvents);
        }
        /// <summary>
        /// True only when the device reports Ok. Reading CoinAcceptor may first create the device,
        /// which adds a one-second wait.
        /// </summary>
        public bool GetDeviceStatus()
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor.GetStatus() == CctalkDeviceStatus.Ok;
            }
        }

        public CctalkDeviceStatus GetStatus() => CoinAcceptor.GetStatus();

        /// <summary>
        /// When the device is still null after the getter's own attempt, CreateCoinAcceptor is
        /// called directly, so its exceptions reach the caller. Enabled is returned when no device
        /// exists.
        /// </summary>
        public DeviceTransactionStatus TransactionStatus
        {
            get
            {
                lock (_coinAcceptorLocker)
                {
                    if (CoinAcceptor == null)
                    {
                        CreateCoinAcceptor();
                        Task.Delay(1000).Wait();
                    }
                    return CoinAcceptor?.TransactionStatus ?? DeviceTransactionStatus.Enabled;
                } 
            }
        }

        /// <summary>
        /// Any exception, including one from serializing the activity register, is logged and
        /// turned into a fixed "Status : false" text, so callers always get a string.
        /// </summary>
        public string GetDeviceInfo()
        {
            try
            {
                lock (_coinAcceptorLocker)
                {
                    var header = "Cpi bcr: \n";
                    var status = string.Format("Status : {0}\n", CoinAcceptor?.Connection?.IsOpen() ?? false);
                    return header + status + "Activity register : \n" + GetActivityInfo();
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "[CP 6000 coin acceptor] " + ex.Message);
                return "Cpi bcr: \n Status : false";
            }
        }

        private string GetActivityInfo()
        {
            lock (_coinAcceptorLocker)
            {
                return JsonConvert.SerializeObject(CoinAcceptor?.ActivityRegister, Formatting.Indented);
            }
        }

        public CoinAcceptorActivityRegister GetActivityRegister()
        {
            return CoinAcceptor?.ActivityRegister;
        }

        public void ResetDevice()
        {
            DisposeCoinAcceptor();
        }

        /// <summary>
        /// Closes the device, waits one second for the port to settle, then creates it again with
        /// pending events ignored. The result is the creation result.
        /// </summary>
        public bool RestartDevice()
        {
            Logger?.LogInformation("[CPI] Close device start");
            ResetDevice();
            System.Threading.Thread.Sleep(1000);
            Logger?.LogInformation("[CPI] Open device start");
            return TryCreateCoinAcceptor(true);
        }

        public byte[] ExecudeCommand(int header)
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor.ExecuteCommand(header);
            }
        }

        public byte[] SetMasterInhibitStatus(int status)
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor.SetMasterInhibitStatus(status);
            }
        }

        /// <summary>
        /// The counters are cleared before the initialization check. Even when the device is not
        /// ready and nothing is accepted, the next accepted total starts from zero. The lock is
        /// held for the whole MoneyInProcess call, so every other locked member waits until intake
        /// ends.
        /// </summary>
        public void AcceptAmount(CancellationToken paymentFinishToken, CancellationToken paymentCancellationToken)
        {
            Logger?.LogInformation("[CoinRecycler] [AcceptAmount] AcceptAmount start");
            lock (_coinAcceptorLocker)
            {
                Logger?.LogInformation("[CoinRecycler] [AcceptAmount] ClearMoneyCounter start");
                ClearMoneyCounters();
                Logger?.LogInformation("[CoinRecycler] [AcceptAmount] ClearMoneyCounter finish");
                Logger?.LogInformation($"[CoinRecycler] [AcceptAmount] IsInitialized {_isInitialized}");
                if (!_isInitialized)
                    return;
                Logger?.LogInformation("[CoinRecycler] [AcceptAmount] MoneyInProcess start");
                CoinAcceptor.MoneyInProcess(paymentFinishToken, paymentCancellationToken);
            }
        }

        /// <summary>
        /// The cast truncates toward zero, so 12.7 becomes 12. This path takes no lock. Null is
        /// returned when no device could be created.
        /// </summary>
        public MoneyOutVerifyModel DispenseAmount(decimal amount)
        {
            Logger?.LogDebug($"[CP6000CoinRecycler] Starting coin dispensing. Amount: {amount}");
            var dispenseModel = CoinAcceptor?.MoneyOutTransaction((int)amount);
            Logger?.LogDebug($"[CP6000CoinRecycler] Amount dispensed successful " + JsonConvert.SerializeObject(dispenseModel, Formatting.Indented));
            
            return dispenseModel;
        }

        /// <summary>
        /// The defaults 255 and 0 are passed to the device unchanged.
        /// </summary>
        public bool PurgeHopper(int hopperNo = 255, int count = 0)
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor.PurgeHopper(hopperNo, count);
            }
        }

        /// <summary>
        /// Returns 0 without asking the device when it is not initialized. TransactionRollback then
        /// pays out 0.
        /// </summary>
        private int RequestMoneyIn()
        {
            lock (_coinAcceptorLocker)
            {
                if(!_isInitialized)return 0;
                return CoinAcceptor.RequestMoneyIn();
            }
        }

        public List<CoinCount> RequestCoinInByType()
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor.RequestCoinsInByType();
            }
        }

        public List<CoinCount> RequestCoinOutByType()
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor.RequestCoinsOutByType();
            }
        }

        public void CmdSimplePoll()
        {
            lock (_coinAcceptorLocker)
            {
                CoinAcceptor.CmdSimplePoll();
            }
        }

        public string PerformSelfCheck()
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor.PerformSelfCheck();
            }
        }

        public int CmdSerial()
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor.CmdSerial();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Turns any exception from creation into false after disposing whatever was partly built.
        /// A later use of CoinAcceptor therefore starts from a clean state.
        /// </summary>
        private bool TryCreateCoinAcceptor(bool ignoreLastEvents = false)
        {
            try
            {
                return CreateCoinAcceptor(ignoreLastEvents);
            }
            catch (Exception ex)
            {
                Logger?.LogError("[Cp6000 coin recycler] Error during creating coin acceptor device.");
                Logger?.LogError(ex.ToString());
                DisposeCoinAcceptor();
                return false;
            }
        }

        /// <summary>
        /// Runs under the lock. The property getter reaches this method while it may already hold
        /// the lock, and the lock is re-entrant on the same thread.
        /// </summary>
        private bool CreateCoinAcceptor(bool ignoreLastEvents = false, ILogger logger = null)
        {
            lock (_coinAcceptorLocker)
            {
#pragma warning disable CA1416
                // Each creation opens a new connection at 115200 baud with echo removal. The
                // previous device's connection is closed by the property setter when the new
                // device is assigned below.
                _connection = new ConnectionRs232()
                {
                    PortName = _portName,
                    RemoveEcho = true,
                    BaudRate = 115200
                };
#pragma warning restore CA1416

                try
                {

                    // An unreadable config word is not fatal. It is logged, and the library's
                    // default config is used.
                    if (!Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices.CoinAcceptor.TryParseConfigWord(_coinConfig, out var parsedConfig))
                    {
                        Logger?.LogError("[Cp6000 Coin Recycler] Wrong config word, using default coin config");
                        parsedConfig = Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices.CoinAcceptor.DefaultConfig;
                    }

                    // Assigning through the property closes the previous device's connection. From
                    // here on the getter returns this instance without creating another.
                    CoinAcceptor = new CoinAcceptorExtended(_deviceNumber, _connection, parsedConfig);
                    CoinAcceptor.MinFloatLevel = _minFloatLevel;
                    if (Logger != null)
                        CoinAcceptor.Logger = Logger;
                    // Accepted-coin totals go through CoinAcceptorCoinAccepted, which drops
                    // repeated totals before calling OnCoinAccept.
                    CoinAcceptor.OnCoinAccept += CoinAcceptorCoinAccepted;
                    // The lambdas read the public callback fields when an event fires, not when
                    // wired. Handlers assigned after creation still receive events.
                    CoinAcceptor.OnFatalFault += error => { OnFatalFault?.Invoke(error); };
                    CoinAcceptor.OnNonFatalFault += error => { OnNonFatalFault?.Invoke(error); };
                    CoinAcceptor.ErrorMessageAccepted += CoinAcceptorErrorMessageAccepted;
                    CoinAcceptor.OnShowCustomWindow += (customWindowResponse) => OnShowCustomWindow?.Invoke(customWindowResponse);

                    try
                    {
                        // If the first Init fails, Init is retried with pending events ignored.
                        // When that retry leaves the device uninitialized, it is disposed and
                        // false is returned. When it succeeds, start-up goes on with the device.
                        CoinAcceptor.Init(ignoreLastEvents);
                    }
                    catch (Exception exp)
                    {
                        Logger?.LogError("[CP6000 coin recycler] Error during device initializating.");
                        try
                        {
                            CoinAcceptor.Init(true);
                        }
                        catch (Exception) { }
                        Logger?.LogError("[CP6000 coin recycler] " + exp.Message);
                        if (!CoinAcceptor.IsInitialized)
                        {
                            DisposeCoinAcceptor();
                            return false;
                        }
                    }

                    // Requesting the activity register is the last device step. If it throws, the
                    // empty finally lets the exception escape with _isInitialized still false, and
                    // TryCreateCoinAcceptor disposes the device.
                    var activityInformation = CoinAcceptor.RequestActivityRegister();
                    _isInitialized = true;
                    Logger?.LogError("[CP6000 coin recycler] Device initialized correctly.");
                    return true;
                }
                finally
                {
                }
            }
        }

        /// <summary>
        /// Safe to call repeatedly. A null device returns after the connection close, and close
        /// errors are logged, not thrown.
        /// </summary>
        public void DisposeCoinAcceptor()
        {
            Logger?.LogInformation("[DisposeCoinAcceptor] Start");
            lock (_coinAcceptorLocker)
            {
                try
                {
                    _connection?.Close();
                    _connection?.Dispose();
                }
                catch
                {
                    Logger?.LogError("[DisposeCoinAcceptor] Cant close the connection");
                }

                // The field is read here, not the property, so disposing never creates a device.
                if (_coinAcceptor == null)
                    return;

                // Inhibiting is cleared and UnInit sent only to a device that finished Init.
                // Errors are logged so Dispose still runs.
                if (CoinAcceptor.IsInitialized)
                {
                    try
                    {
                        CoinAcceptor.IsInhibiting = false;
                        CoinAcceptor.UnInit();
                    }
                    catch (Exception ex)
                    {
                        Logger?.LogError(ex, "[Cp 6000 coin acceptor] DisposeCoinAcceptor error - " + ex.Message);
                    }
                }

                CoinAcceptor.Dispose();
                // The next use of CoinAcceptor creates a new device.
                _coinAcceptor = null;
                _isInitialized = false;
            }
        }

        /// <summary>
        /// Resets the device counter and the local total together. Reading CoinAcceptor here may
        /// create the device.
        /// </summary>
        public void ClearMoneyCounters()
        {
            lock (_coinAcceptorLocker)
            {
                CoinAcceptor?.ClearMoneyCounter();
                _coinCounter = 0;
            }
        }

        /// <summary>
        /// Forwards only changes of the running total. Example: after a reset the totals 50, 50,
        /// 150 reach OnCoinAccept as 50 and 150, and the repeated 50 is dropped.
        /// </summary>
        private void CoinAcceptorCoinAccepted(decimal moneyIn)
        {
            Logger?.LogInformation($"[Coin Recycler] CoinAcceptorCoinAccepted coinCounter: {_coinCounter}");
            if (moneyIn != _coinCounter)
            {
                _coinCounter = moneyIn;
                Logger?.LogInformation("Total coins accepted: {0}", moneyIn);
                OnCoinAccept?.Invoke(moneyIn);
            }
        }

        /// <summary>
        /// The error code is also shown as two hex digits. The message goes to the log and to the
        /// host callback when one is set.
        /// </summary>
        private void CoinAcceptorErrorMessageAccepted(object sender, CoinAcceptorErrorEventArgs e)
        {
            var message = $"[Coin acceptor error]: {e.ErrorMessage} ({e.Error}, {(byte)e.Error:X2})";
            Logger?.LogError(message);
            HostErrorMessageAcceptor?.Invoke(message);
        }

        public void DispenseAcceptedCoins(List<CoinAcceptorCoinEventArgs> acceptedCoinList)
        {
            lock (_coinAcceptorLocker)
            {
                CoinAcceptor?.DispenseAcceptedCoins(acceptedCoinList);
            }
        }

        /// <summary>
        /// Returns null when there is no device. The money counter is cleared before and after intake,
        /// so each intake starts from zero.
        /// </summary>
        public List<CoinCount> MoneyUploading(CancellationToken cancellationToken, int bulkMode = 1)
        {
            lock (_coinAcceptorLocker)
            {
                if (CoinAcceptor == null)
                    return null;

                ClearMoneyCounters();
                var moneyUploaded = CoinAcceptor.MoneyInProcess(cancellationToken);
                ClearMoneyCounters();

                return moneyUploaded;
            }
        }

        /// <summary>
        /// Does nothing when no device exists. EmptyHopper calls this while holding the lock, which
        /// the re-entrant lock allows.
        /// </summary>
        public void DispenseHopperPattern(int hopperNo, int count)
        {
            lock (_coinAcceptorLocker)
            {
                CoinAcceptor?.DispenseHopperPattern(hopperNo, count);
            }
        }

        public List<MoneyModel> DispenseAllHoppers(bool toFloat)
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor?.DispenseAllHoppers(toFloat);
            }
        }

        public int RequestCashboxValue()
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor.RequestCashBoxValue();
            }
        }

        public void ModifyCashboxValue(int value)
        {
            lock (_coinAcceptorLocker)
            {
                CoinAcceptor.ModifyCashboxValue(value);
            }
        }

        /// <summary>
        /// Hoppers with an empty coin identifier are left out, as in the other hopper views.
        /// </summary>
        public List<CoinHopperBalance> GetPayoutInfo()
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor.RequestAllHoppersBalances().Where(h => !string.IsNullOrEmpty(h.CoinIdentifier))
                                   .ToList();
            }
        }

        /// <summary>
        /// TryCreateCoinAcceptor swallows creation errors, so this catch mainly sees disposal
        /// failures. They are rethrown as DeviceTransportException with only the message kept.
        /// </summary>
        public bool TestDevice()
        {
            try
            {
                DisposeCoinAcceptor();
                System.Threading.Thread.Sleep(2000);
                return TryCreateCoinAcceptor();
            }
            catch (Exception e)
            {
                Logger?.LogError(e, "[cp 6000 coin acceptor] Error during device test. " + e.Message);
                throw new DeviceTransportException($"Error during device test. {e.Message}");
            }
        }

        /// <summary>
        /// Returns one fixed-denomination entry. The count is the cashbox value integer-divided by
        /// 10, so 255 gives 25, matching Value 10.
        /// </summary>
        public IEnumerable<MoneyModel> GetCashboxMoneyModels()
        {
            lock (_coinAcceptorLocker)
            {
                return new List<MoneyModel>()
                {
                    new MoneyModel()
                    {
                        Count = CoinAcceptor.RequestCashBoxValue() / 10,
                        Denomination = "0,1 UAH",
                        MaxCount = _maxCashBoxCapacity,
                        MoneyType = MoneyType.Coin,
                        Value = 10
                    }
                };
            }
        }

        /// <summary>
        /// One extra device request per hopper reads its capacity, so the cost grows with the
        /// number of non-empty hoppers. Denomination and Value both come from parsing the coin
        /// identifier.
        /// </summary>
        public IEnumerable<MoneyModel> GetHoppersMoneyModels()
        {
            lock (_coinAcceptorLocker)
            {
                var hoppers = CoinAcceptor.RequestAllHoppersBalances();
                Logger?.LogInformation("[Cp6000] Hoppers balance : " + string.Join("\n", hoppers.Select(h => string.Join(" ", h.CoinIdentifier, h.Count))));

                hoppers = hoppers.Where(h => !string.IsNullOrEmpty(h.CoinIdentifier)).ToList();
                Logger?.LogInformation("[Cp6000] Hoppers balance (not empty) : " + string.Join("\n", hoppers.Select(h => string.Join(" ", h.CoinIdentifier, h.Count))));

                var moneyList = new List<MoneyModel>();
                foreach (var hopper in hoppers)
                {
                    var maxHopperCapacity = CoinAcceptor.RequestHopperCapacity(hopper.HopperNo);
                    moneyList.Add(new MoneyModel()
                    {
                        Count = hopper.Count,
                        Denomination = GetCoinDenomination(hopper.CoinIdentifier),
                        MaxCount = maxHopperCapacity,
                        MoneyType = MoneyType.Coin,
                        Value = GetCoinValue(hopper.CoinIdentifier),
                    });
                }
                return moneyList;
            }
        }

        /// <summary>
        /// Characters 2 to 4 of the identifier are parsed as an integer and divided by Multiplier
        /// (100). The first two characters and the sixth character are appended. Example: "AB050C"
        /// gives 50/100 = 0.5, so "0.5 AB C", with the decimal separator taken from the current
        /// culture. Non-digits in those three places make int.Parse throw.
        /// </summary>
        private string GetCoinDenomination(string coinIdentifier)
        {
            Logger?.LogInformation("[Cp6000] Coin denomination: " + coinIdentifier);
            var substring = new string(coinIdentifier.Skip(2).Take(3).ToArray());
            var coinValue = int.Parse(substring);

            return string.Join(" ", ((decimal)coinValue / Multiplier).ToString(), new string(coinIdentifier.Take(2).ToArray()), new string(coinIdentifier.Skip(5).Take(1).ToArray()));
        }

        /// <summary>
        /// Hoppers are matched by denomination text. Coins are dispensed only when the hopper holds
        /// at least the requested count. The returned Count is measured from balances read before
        /// and after dispensing. Example: 40 before, 15 requested, 27 after gives 13. Null means
        /// there was no match or not enough coins.
        /// </summary>
        public MoneyModel EmptyHopper(MoneyModel moneyModel, bool toFloat)
        {
            lock (_coinAcceptorLocker)
            {
                Logger?.LogWarning($"[Cp6000] emptyHopper : {moneyModel.Denomination}, {moneyModel.Count}, {moneyModel.Value}");
                var hoppers = GetHoppersMoneyModels();
                Logger?.LogWarning("[Cp6000] hopper balance : " + string.Join("\n", hoppers.Select(h => string.Join(" ", h.Denomination, h.Value))));
                var hopper = hoppers.FirstOrDefault(h => h.Denomination == moneyModel.Denomination);

                if (hopper != null)
                {
                    Logger?.LogWarning("[Cp6000] emptyHopper : hoper balance " + hopper.Denomination);
                    var allHoppers = CoinAcceptor.RequestAllHoppersBalances().Where(h => !string.IsNullOrEmpty(h.CoinIdentifier));
                    var hopperWithCoins = allHoppers.FirstOrDefault(h => GetCoinDenomination(h.CoinIdentifier) == moneyModel.Denomination);
                    if (hopperWithCoins != null && hopper.Count >= moneyModel.Count)
                    {
                        Logger?.LogWarning($"[Cp6000] emptyHopper : hoper {hopperWithCoins.CoinIdentifier}, {hopperWithCoins.Count}");
                        DispenseHopperPattern(hopperWithCoins.HopperNo, moneyModel.Count);
                        var allHoppersAfterDispense = CoinAcceptor.RequestAllHoppersBalances().Where(h => !string.IsNullOrEmpty(h.CoinIdentifier));
                        var hopperAfterDispense = allHoppersAfterDispense.FirstOrDefault(h => GetCoinDenomination(h.CoinIdentifier) == moneyModel.Denomination);
                        return new MoneyModel()
                        {
                            Count = hopperWithCoins.Count - hopperAfterDispense.Count,
                            Denomination = moneyModel.Denomination,
                            MoneyType = MoneyType.Coin,
                            Value = moneyModel.Value
                        };
                    }
                    return null;
                }

                return null;
            }
        }

        /// <summary>
        /// Hoppers are matched by Value, not by denomination text. Only coins above floatLevel are
        /// dispensed: 35 held with a float of 10 dispenses 25. The returned Count is that computed
        /// figure, not a re-read balance. A hopper exactly at or below the float returns null.
        /// </summary>
        public MoneyModel EmptyHopper(MoneyModel moneyModel, int floatLevel)
        {
            var hoppers = GetHoppersMoneyModels();
            var hopper = hoppers.FirstOrDefault(h => h.Value == moneyModel.Value);

            if (hopper != null)
            {
                lock (_coinAcceptorLocker)
                {
                    // As in the other overload, hoppers without a coin identifier are left out.
                    var allHoppers = CoinAcceptor.RequestAllHoppersBalances().Where(h => !string.IsNullOrEmpty(h.CoinIdentifier));
                    var hopperWithCoins = allHoppers.FirstOrDefault(h => GetCoinValue(h.CoinIdentifier) == moneyModel.Value);
                    if (hopperWithCoins != null && hopper.Count > floatLevel)
                    {
                        DispenseHopperPattern(hopperWithCoins.HopperNo, hopper.Count - floatLevel);
                        return new MoneyModel()
                        {
                            Count = hopper.Count - floatLevel,
                            Denomination = moneyModel.Denomination,
                            MoneyType = MoneyType.Coin,
                            Value = moneyModel.Value
                        };
                    }
                    return null;
                }

            }

            return null;
        }


        /// <summary>
        /// Reads the same three characters as GetCoinDenomination but does not divide by
        /// Multiplier. "AB050C" gives 50, while its denomination text shows 0.5.
        /// </summary>
        private decimal GetCoinValue(string coinIdentifier)
        {
            var substring = new string(coinIdentifier.Skip(2).Take(3).ToArray());

            return decimal.Parse(substring, System.Globalization.NumberStyles.AllowDecimalPoint);
        }

        /// <summary>
        /// Static, so every instance of this class shares one lock and their device calls serialize
        /// against each other.
        /// </summary>
        private static object _coinAcceptorLocker = new object();

        /// <summary>
        /// Reads how much has been accepted and pays that same amount back out. Before
        /// initialization this becomes a payout of 0.
        /// </summary>
        public MoneyOutVerifyModel TransactionRollback()
        {
            var currentCoinsIn = RequestMoneyIn();
            Logger?.LogWarning($"[CR6000 Coin acceptor] Accepted amount : {currentCoinsIn}");
            var verificationModel = MoneyOutTransaction(currentCoinsIn);
            Logger?.LogWarning($"[Cr6000 coin acceptor] Rollback result. Paid amount: {verificationModel.PaidAmount}, unpaid amount: {verificationModel.UnpaidAmount}");
            return verificationModel;
        }
        private MoneyOutVerifyModel MoneyOutTransaction(int currentCoinsIn)
        {
            lock (_coinAcceptorLocker)
            {
                return CoinAcceptor.MoneyOutTransaction(currentCoinsIn);
            }
        }



        /// <summary>
        /// Adds the model's count to the hopper's current balance and writes the sum: 20 held plus
        /// 5 writes 25 and returns 5. It returns -1 when no hopper matches the denomination.
        /// </summary>
        public int UpdateHopperValue(MoneyModel moneyModel)
        {
            var hopper = GetHopperByMoneyModel(moneyModel);
            if (hopper != null)
            {
                var totalHopperValue = moneyModel.Count + hopper.Count;
                Logger?.LogWarning($"[Cp6000] Updating {hopper.HopperNo} hopper value - {moneyModel.Count}");
                lock (_coinAcceptorLocker)
                {
                    CoinAcceptor.ModifyHopperBalance(hopper.HopperNo, totalHopperValue);
                }
                Logger?.LogWarning($"[Cp6000] Hopper balance modified.");
                return moneyModel.Count;
            }

            return -1;
        }

        /// <summary>
        /// The full balance list is read only for logging. When no hopper matches, the method
        /// returns without changing anything. Otherwise the matching hopper's balance is set to 0.
        /// </summary>
        public void ResetHopperValue(MoneyModel moneyModel)
        {
            Logger?.LogWarning($"[Cpi] ResetHopperValue start");
            var hopper = GetHopperByMoneyModel(moneyModel);
            Logger?.LogWarning($"[Cpi] ResetHopperValue GetHopperByMoneyModel. Hopper is null: {hopper == null}");
            var allHoppers = CoinAcceptor.RequestAllHoppersBalances();
            Logger?.LogWarning($"[Cpi] ResetHopperValue allHoppers: " + JsonConvert.SerializeObject(allHoppers, Formatting.Indented));

            if (hopper == null)
            {
                Logger?.LogWarning($"[Cpi] Return ;(");
                return;
            }
            Logger?.LogWarning($"[Cp6000] Updating {hopper.HopperNo} hopper value - {moneyModel.Count}");
            lock (_coinAcceptorLocker)
            {
                CoinAcceptor.ModifyHopperBalance(hopper.HopperNo, 0);
            }
            Logger?.LogWarning($"[Cp6000] Hopper balance modified.");

        }

        /// <summary>
        /// Returns the first hopper whose derived denomination text equals the model's
        /// Denomination, or null when none does.
        /// </summary>
        private CoinHopperBalance GetHopperByMoneyModel(MoneyModel moneyModel)
        {
            lock (_coinAcceptorLocker)
            {
                var hoppers = CoinAcceptor.RequestAllHoppersBalances().Where(h => !string.IsNullOrEmpty(h.CoinIdentifier));
                return hoppers.FirstOrDefault(h => GetCoinDenomination(h.CoinIdentifier) == moneyModel.Denomination);
            }
        }

        #endregion
    }
}
