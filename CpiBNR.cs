/*
 * Drives a cash recycler built from a BNR note module and an optional CP60000 coin recycler, and
 * reports what they do to the host through the callbacks on Actions. Init creates both device
 * wrappers and subscribes to their events. ProceedPay starts both acceptors on background tasks,
 * and the accept handlers add notes and coins to totals kept in minor units. CheckAcceptedAmount
 * then hands over to FinishPayment once the target is met, which closes cash-in and pays change
 * through DispenseRest. Cancellation, rollback, money collection and money uploading reuse the
 * same fields: the accepted totals, the payment token sources, the response models and
 * _transactionType, which the accept handlers, TestDevice and UpdateHopperValue read to decide
 * what to do. Most public operations first call WaitDeviceEnabledStatus, which polls until the
 * devices are idle and no transaction type is set, or forces the type back to None after a short
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mei.Bnr;
using Microsoft.Extensions.Logging;
using Mint.Hardware.CashRecycler.CpiBNR.BNRMainModule;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices;
using Mint.Hardware.CashRecycler.CpiBNR.CR6000;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Exceptions;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Mint.Hardware.CashRecycler.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Interfaces;
using Mint.Hardware.CashRecycler.Entities.Models;
using Mint.Hardware.CashRecycler.Entities.Models.Responses;
using MoneyModel = Mint.Hardware.CashRecycler.Entities.Models.MoneyModel;
using TransactionType = Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums.TransactionType;
using Newtonsoft.Json;

namespace Mint.Hardware.CashRecycler.CpiBNR
{
    /// <summary>
    /// All per-operation state lives in instance fields, plus two static members shared with every
    /// other instance. The code assumes one payment, collection or upload at a time.
    /// _transactionType records which kind is running, and the accept handlers, TestDevice and
    /// UpdateHopperValue branch on it.
    /// </summary>
    public class CpiBNR : ICashRecycler
    {
        /// <summary>
        /// Created by BnrInitialization and set to null by Close. Most methods use it without a
        /// null check, so Init must have succeeded before payments, collections or status queries
        /// are called.
        /// </summary>
        private BNRMainModule.BNRMainModule         _bnrMainModule;
        /// <summary>
        /// Created only when UseCoinRecycler is true and stays null otherwise. Code that touches it
        /// either checks UseCoinRecycler first or uses the null-conditional operator.
        /// </summary>
        private CP60000CoinRecycler                 _cp60000CoinRecycler;
        /// <summary>
        /// Filled once by the constructor. Multiplier, CurrencyCode and UseCoinRecycler are read
        /// through it, so they cannot change after construction.
        /// </summary>
        private CpiBnrConfiguration                 _configuration = new CpiBnrConfiguration();
        /// <summary>
        /// Sum of accepted notes in minor units, built up by OnAmountAccepted one note at a time
        /// and zeroed at the start and end of a payment.
        /// </summary>
        private decimal                             _cashAccepted;
        /// <summary>
        /// Unlike the note total, this holds the last running total reported by the coin acceptor.
        /// Handlers overwrite it rather than add to it, and the next coin's value is the difference
        /// from it.
        /// </summary>
        private decimal                             _coinAccepted;
        /// <summary>
        /// Payment target in minor units, set by ProceedPay and compared against the sum of both
        /// accepted totals in CheckAcceptedAmount.
        /// </summary>
        private decimal                             _sessionAmount;
        /// <summary>
        /// Cancelled by CancelProceedPay and EndTransaction to stop the acceptor tasks early.
        /// DispenseRest reads its Token, so it must be non-null whenever change is dispensed.
        /// </summary>
        public  CancellationTokenSource             _paymentCancellationTokenSource;
        private CancellationTokenSource             _payoutCancellationTokenSource;
        /// <summary>
        /// Cancelled by FinishPayment when the target is reached. The acceptor tasks started in
        /// ProceedPay receive its token, which is how a completed payment stops them.
        /// </summary>
        public CancellationTokenSource             _paymentFinishTokenSource;
        /// <summary>
        /// Last snapshot of hopper counts. Coin handlers compare a fresh snapshot against it to
        /// find the hopper whose count grew, then replace it with the fresh one.
        /// </summary>
        private IEnumerable<MoneyModel>             _hoppersBalance = new List<MoneyModel>();
        /// <summary>
        /// Cached denomination pairs from CountMinimalNominals. It stays null until the first
        /// successful computation and is not rebuilt afterwards.
        /// </summary>
        private List<List<MoneyModel>>              _changeNominations;
        /// <summary>
        /// Internal half of the linked token used by MoneyUploading. TestDevice cancels it to end
        /// an upload, and FinishMoneyUploading replaces it with a new source.
        /// </summary>
        private CancellationTokenSource             _moneyUploadingCancellationSource = new CancellationTokenSource();
        /// <summary>
        /// Static, so the lock is shared by every instance in the process, in the same way as
        /// _isDispenseInProgress.
        /// </summary>
        private static readonly object              _finishPayentLocker = new object();
        private bool                                _isReady = false;
        private object                              _transactionActive = new object();      
        private TransactionType                     _transactionType = TransactionType.None;
        /// <summary>
        /// Set by ResetCashBoxContent when a "Loader" entry arrives. The loader update itself is
        /// deferred until FinishMoneyUploading or FinishMoneyCollection, which apply
        /// _loaderContentValue and clear the flag.
        /// </summary>
        private bool                                _isLoaderContentUpdated;
        private int                                 _loaderContentValue;
        /// <summary>
        /// Replaced with a new list by Init and by every TestDevice call, so errors gathered
        /// earlier are dropped at those points.
        /// </summary>
        private List<DeviceError>                   _deviceErrors = new List<DeviceError>();
        /// <summary>
        /// Holds the linked token of the latest upload. Before any upload it is the default token,
        /// whose CanBeCanceled is false, so WaitMoneyUploadingFinish skips its first loop.
        /// </summary>
        private CancellationToken                   _moneyUploadingCancellationToken;
        /// <summary>
        /// Created by StartMoneyCollection. The collection methods add to its lists, and
        /// FinishMoneyCollection sends it to the host.
        /// </summary>
        private MoneyCollectingResponse             _moneyCollectingResponse = null;
        /// <summary>
        /// Created inside MoneyUploading after the acceptor tasks start. Upload accept handlers add
        /// to InsertedMoney only when it is non-null.
        /// </summary>
        private MoneyUploadingResponse              _moneyUploadingResponse = null;
        /// <summary>
        /// Stamped on every CashInResponse and PayoutResponse. A new value is made for each
        /// payment, collection and upload.
        /// </summary>
        private Guid                                _transactionId;
        /// <summary>
        /// Set inside FinishPayment and cleared at FinishPayment's exits and in DisposeTokens.
        /// ProceedPay returns immediately while it is set.
        /// </summary>
        private static bool                         _isDispenseInProgress = default;
        /// <summary>
        /// Counts consecutive non-idle polls in GetDevicesTransactionStatus and is reset to zero
        /// whenever that method returns true.
        /// </summary>
        private int                                 _transactionStatusPollCount = 0;


        /// <summary>
        /// May stay null, since every call uses the null-conditional operator. It is copied to the
        /// device wrappers during initialization, so a logger set after Init reaches this class but
        /// not the wrappers.
        /// </summary>
        public ILogger Logger { get; set; }

        /// <summary>
        /// Only stores settings and creates Actions; no device is contacted until Init. Multiplier
        /// converts major to minor units, for example 100 turns 12.50 into 1250.
        /// bnrDispenseAlgorithm is cast directly to the BNR enum.
        /// </summary>
        public CpiBNR(bool useCoinRecycler, string cr6000PortName, string cr6000CoinConfiguration,byte cr6000DeviceNumber, int bnrDispenseAlgorithm, string bnrDeviceSerialNr, string currencyCode, int multiplier, int maxChange, int minFloatLevel,bool useLoader = false)
        {
            _configuration.BcrConfiguration = new BcrConfiguration();
            _configuration.BnrConfiguration = new BnrConfiguration();
            _configuration.UseCoinRecycler = useCoinRecycler;
            _configuration.BnrConfiguration.DispeseAlgorithm = (BNRMainModuleDispeseAlgorythm)bnrDispenseAlgorithm;
            _configuration.BnrConfiguration.SerialNr = bnrDeviceSerialNr;
            _configuration.BcrConfiguration.PortName = cr6000PortName;
            _configuration.BcrConfiguration.CoinConfiguration = cr6000CoinConfiguration;
            _configuration.BcrConfiguration.DeviceNumber = cr6000DeviceNumber;
            _configuration.Multiplier = multiplier;
            _configuration.MaxChangeNominal = maxChange;
            _configuration.CurrencyCode = currencyCode;
            _configuration.MinFloatLevel = minFloatLevel;
            _configuration.UseLoader = useLoader;
            // The host can replace Actions through its setter. Handlers already bound in
            // BnrInitialization keep referring to whatever was attached at that time.
            Actions = new Actions();
        }

        /// <summary>
        /// Resets the accepted totals and error list, then initializes the BNR module and, when
        /// enabled, the coin recycler. A throw from either returns TransportError after recording
        /// an error and sending a failed CommandStatusResponse. Online is returned only when a
        /// device status other than the anomaly value is read.
        /// </summary>
        public CashRecyclerConnectionStatus Init()
        {
            _cashAccepted = 0;
            _coinAccepted = 0;
            _deviceErrors = new List<DeviceError>();
            Logger?.LogWarning("[Cpi] Devices initialization");
            // Declared outside the try block so it can be read after initialization succeeds.
            DeviceStatus? bnrDeviceStatus;
            try
            {
                BnrInitialization();
                if (UseCoinRecycler)
                {
                    BcrInitialization();
                }
            }
            catch(Exception ex)
            {
                Logger?.LogError("[Cpi bnr] Device initialization error.");
                Logger?.LogError(ex, "[Cpi bnr] " + ex.Message);
                _deviceErrors.Add(new DeviceError()
                {
                    CreatedAt = DateTime.Now,
                    Description = "Bnr device initialization error. Bnr usb exception.",
                    DeviceType = DeviceType.CashCyclingModule,
                    ErrorType = ErrorType.Error,
                    Key = "device_initialization_error"
                });
                Actions.OnTransportError?.Invoke();
                Actions.OnResponse?.Invoke(new CommandStatusResponse
                {
                    Exception = ex,
                    IsOperationExecuted = false,
                    CommandInfo = "Device initialization error"
                });
                return CashRecyclerConnectionStatus.TransportError;
            }
            bnrDeviceStatus = _bnrMainModule?.GetDeviceStatus();
            // Init rejects DISPMECH_STATUS_ANOMALY_4, or a null module, after initialization: it is
            // reported as TransportError and _isReady stays false.
            if (bnrDeviceStatus is null or DeviceStatus.DISPMECH_STATUS_ANOMALY_4)
            {
                Actions.OnTransportError?.Invoke();
                return CashRecyclerConnectionStatus.TransportError;
            }
            Actions.OnResponse?.Invoke(new CommandStatusResponse() { CommandInfo = "Initialization ok", IsOperationExecuted = true });
            // _isReady becomes true only on this path. The failure paths above return without
            // setting it.
            _isReady = true;
            return CashRecyclerConnectionStatus.Online;
        }

        /// <summary>
        /// Builds a new BNR wrapper on every call, so calling Init again replaces the module and
        /// subscribes handlers to the new instance. Both OnIncorrectState and OnDeviceWarning go to
        /// the same handler.
        /// </summary>
        private void BnrInitialization()
        {
            _bnrMainModule = new BNRMainModule.BNRMainModule(_configuration.BnrConfiguration.DispeseAlgorithm, _configuration.BnrConfiguration.SerialNr, _configuration.CurrencyCode);
            _bnrMainModule.OnAmountAccept += OnAmountAccepted;
            _bnrMainModule.OnIncorrectState += OnIncorrectState;
            _bnrMainModule.OnError += OnError;
            _bnrMainModule.OnDeviceError += OnDeviceError;
            _bnrMainModule.OnDeviceWarning += OnIncorrectState;
            // The logger is attached after the event subscriptions but before Init runs, so the
            // wrapper's own initialization can log through it.
            _bnrMainModule.Logger = Logger;
            // The delegate taken from Actions at this moment is what the module raises. Replacing
            // Actions later does not rebind it.
            _bnrMainModule.OnBeginProcessingEnteredMoney += Actions.BeginProcessingEnteredMoney;
            var bnrInitialized = _bnrMainModule.Init();
            if (!bnrInitialized)
            {
                Logger?.LogError("[CpiBNR] Bnr cash machine - unable to initialize device");
                // The BNR module must be ready before anything else runs, so a failed init throws
                // and Init() reports TransportError without touching the coin recycler.
                _isReady = false;
                throw new Exception("[Bnr] unable to initialize device");
            }
        }

        /// <summary>
        /// Runs only when UseCoinRecycler is true and after the BNR has initialized. Fatal and
        /// non-fatal faults both go to OnError, which records each error key once.
        /// </summary>
        private void BcrInitialization()
        {
            _cp60000CoinRecycler = new CP60000CoinRecycler(_configuration.BcrConfiguration.PortName, _configuration.BcrConfiguration.CoinConfiguration, _configuration.BcrConfiguration.DeviceNumber, _configuration.MinFloatLevel);
            _cp60000CoinRecycler.OnCoinAccept += OnCoinAccepted;
            _cp60000CoinRecycler.OnFatalFault += OnError;
            _cp60000CoinRecycler.OnNonFatalFault += OnError;
            _cp60000CoinRecycler.Logger = Logger;
            _cp60000CoinRecycler.OnShowCustomWindow += OnShowCustomWindow;
            var coinAcceptorInitialized = _cp60000CoinRecycler.Init(false);
            if (!coinAcceptorInitialized)
            {
                Logger?.LogError("[CpiBNR] Coin recycler - unable to initialize device");
                _isReady = false;
                throw new Exception("[Bcr] Unable to initialize device. ");
            }
        }

        /// <summary>
        /// Forwards a window request from the coin recycler unchanged to the host callback.
        /// </summary>
        private void OnShowCustomWindow(CustomWindowModel model)
        {
            Actions.OnOpenCustomWindow?.Invoke(model);
        }

        /// <summary>
        /// Unlike OnError, this appends every error without checking for a duplicate key and raises
        /// a transport error on each call.
        /// </summary>
        private void OnDeviceError(DeviceError deviceError)
        {
            Logger?.LogError($"[Cpi bnr] Device error. {deviceError}");
            _deviceErrors.Add(deviceError);
            Actions.OnTransportError?.Invoke();
        }

        /// <summary>
        /// Handles both incorrect-state events and warnings from the BNR module. They are recorded
        /// and reported as an incorrect state, not as a transport error.
        /// </summary>
        private void OnIncorrectState(DeviceError deviceError)
        {
            try
            {
                Logger?.LogWarning($"[Cpi bnr] " + deviceError.DeviceType + " error : " + deviceError.Description);
                _deviceErrors.Add(deviceError);
                Actions.OnIncorrectState?.Invoke();
            }
            finally
            {
                // The host's "processing" indicator is closed even if logging or the callback
                // throws.
                Actions.EndProcessingEnteredMoney?.Invoke();
            }
        }

        /// <summary>
        /// Adds Count times Value to the note total in minor units. For one note of value 5000 and
        /// a multiplier of 100, the total grows by 5000 and the host is sent 50. The target is
        /// checked only while a payment is running.
        /// </summary>
        private void OnAmountAccepted(MoneyModel moneyModel)
        {
            Logger?.LogInformation(message: "[Cpi] OnAmountAccepted");
            _cashAccepted += moneyModel.Count * moneyModel.Value;
            Logger?.LogInformation("[OnAmountAccepted] Received: " + moneyModel.Denomination);
            // Value is divided by Multiplier as a decimal before the cast to double, so 5000 with
            // multiplier 100 is reported as 50.0.
            Actions.OnResponse?.Invoke(new CashInResponse() { Value = (double)(moneyModel.Value / Multiplier), MoneyType = MoneyType.Money, Denomination = moneyModel.Denomination, TransactionId = _transactionId });
            // The host's "processing" indicator, opened through OnBeginProcessingEnteredMoney, is
            // closed once the note has been reported.
            Actions.EndProcessingEnteredMoney?.Invoke();
            if (_transactionType == TransactionType.Payment)
                CheckAcceptedAmount();
        }

        /// <summary>
        /// Coin accept handler for payments. It reports the coin to the host and, during a payment,
        /// checks whether the target has been reached. It runs on whatever thread the coin recycler
        /// raises its event from.
        /// </summary>
        private void OnCoinAccepted(decimal moneyIn)
        {
            // This timestamp is static and also read by FinishPayment's wait loop, which keeps
            // waiting only while a coin has arrived within the last five seconds.
            CoinAcceptorExtended.LastCoinAcceptionDate = DateTime.Now;
            Logger?.LogInformation($"[OnCoinAccepted] Coin accepted: {moneyIn}!!!!!!!!!!!!!!!!!!");
            // moneyIn is the running total reported by the coin recycler, so the difference from
            // the previous total gives the value of the coin just added.
            var diff = moneyIn - _coinAccepted;
            if (diff > 0)
            {
                Logger?.LogInformation($"[CpiBNR] {diff} coin entered");
            }
            IEnumerable<MoneyModel> hopperBalances = _cp60000CoinRecycler.GetHoppersMoneyModels();
            // The denomination is taken from the hopper whose value matches the difference and
            // whose count grew since the last snapshot. If none matches, only the raw value is
            // reported.
            MoneyModel updatedNominal = hopperBalances.FirstOrDefault(h => h.Value == diff && h.Count > _hoppersBalance.FirstOrDefault(hh => hh.Denomination == h.Denomination)?.Count);
            // The snapshot is replaced after the comparison, so the next event compares against
            // the counts that include this coin.
            _hoppersBalance = hopperBalances;
            if (updatedNominal != null)
            {
                Actions.OnResponse?.Invoke(new CashInResponse() { Value = (double)(updatedNominal.Value / Multiplier), MoneyType = MoneyType.Coin, Denomination = updatedNominal.Denomination, TransactionId = _transactionId });
            }
            else
            {
                // Example: if two coins of 100 are counted between events, diff is 200, no hopper
                // value matches, and one response for 200 divided by Multiplier is sent with no
                // denomination.
                Actions.OnResponse?.Invoke(new CashInResponse() { Value = (double)(diff / Multiplier), MoneyType = MoneyType.Coin, TransactionId = _transactionId });
            }
            // Stored after the response is sent, so the next event's difference is measured from
            // this total.
            _coinAccepted = moneyIn;
            if (_transactionType == TransactionType.Payment)
                CheckAcceptedAmount();
        }

        /// <summary>
        /// Critical errors never raise a transport error here; they are only recorded when their
        /// key is new. In both cases the "processing" indicator is closed in the finally block.
        /// </summary>
        private void OnError(DeviceError deviceError)
        {
            try
            {
                // A non-critical error whose key has not been seen before raises a transport
                // error. The error list holds each key only once.
                if (deviceError.ErrorType != ErrorType.CriticalError &&
                    !_deviceErrors.Any(e => e.Key == deviceError.Key))
                {
                    Actions.OnTransportError?.Invoke();
                }

                if (!_deviceErrors.Any(e => e.Key == deviceError.Key))
                    _deviceErrors.Add(deviceError);
            }
            finally
            {
                Actions.EndProcessingEnteredMoney?.Invoke();
            }
        }

        /// <summary>
        /// Called from both accept handlers, possibly on the acceptor task threads. Example: with a
        /// target of 1250, a 1000 note and 200 in coins give 1200 and nothing happens; another 100
        /// coin gives 1300 and FinishPayment runs.
        /// </summary>
        private void CheckAcceptedAmount()
        {
            Logger?.LogInformation($"[CheckAcceptedAmount] _coinAccepted: {_coinAccepted}; _cashAccepted: {_cashAccepted}; _sessionAmount: {_sessionAmount};");
            // Amounts here are in minor units. When coins plus notes reach the target, receiving
            // stops and FinishPayment settles the payment and pays change.
            if (_coinAccepted + _cashAccepted >= _sessionAmount)
            {
                // The static stop flag is raised before FinishPayment is entered. FinishPayment
                // raises it again and lowers it at every exit.
                BNRMainModule.BNRMainModule.ForceStopCashReceiving = true;
                Logger?.LogInformation($"[CpiBNR] Required amount has been reached. Accepted {_coinAccepted + _cashAccepted} {CurrencyCode}");
                Logger?.LogInformation("[CpiBNR] Stopping money receiving...");
            
                FinishPayment();
            }            
        }

        /// <summary>
        /// Runs synchronously inside the accept handler that reached the target. In order, it waits
        /// for coins still in transit, cancels the finish token, waits for the devices to go idle,
        /// re-reads the coin total, closes cash-in, computes and dispenses change, reports the
        /// result and resets the session fields.
        /// </summary>
        private void FinishPayment()
        {
            Logger?.LogInformation($"_isDispenseInProgress: {_isDispenseInProgress}");

            // The flag is static, so it is shared across instances. It keeps a second accept
            // callback from starting a second settlement while change is being paid; one that
            // waited on the lock finds the payment settled and returns.
            if (_isDispenseInProgress)
                return;
            lock (_finishPayentLocker)
            {
                // The type check means a late accept event after a cancellation, which sets the
                // type to None, does not start a settlement.
                if (_isDispenseInProgress || _transactionType != TransactionType.Payment)
                    return;
                Logger?.LogInformation("[FinishPayment] Force stop");
                BNRMainModule.BNRMainModule.ForceStopCashReceiving = true;
                _isDispenseInProgress = true;
                Logger?.LogInformation("[FinishPayment] LastCoinAcceptionDate");
                CoinAcceptorExtended.LastCoinAcceptionDate = DateTime.Now;

                try
                {
                    // Coins can still be travelling on the escalator after the target is reached.
                    // The loop keeps polling the coin acceptor while it runs, and gives up once
                    // five seconds pass with no new coin; each coin that arrives restarts that
                    // window.
                    while (_cp60000CoinRecycler?.GetActivityRegister()?.EscalatorRunning == true &&
                           (DateTime.Now - CoinAcceptorExtended.LastCoinAcceptionDate).TotalSeconds < 5)
                    {
                        Console.WriteLine($"[{DateTime.Now}] Waiting for coins to be accepted!");

                        // RequestMoneyIn returns the acceptor's running total, so it is compared
                        // with, and replaces, _coinAccepted instead of being added to it.
                        int moneyIn = _cp60000CoinRecycler.CoinAcceptor.RequestMoneyIn();
                        if (moneyIn > _coinAccepted)
                        {
                            _coinAccepted = moneyIn;
                            CoinAcceptorExtended.LastCoinAcceptionDate = DateTime.Now;
                            Console.WriteLine($"[{DateTime.Now}] More coins accepted!");
                        }

                        // Polls every 200 ms, so the five-second window allows about 25 polls
                        // after the last coin.
                        Thread.Sleep(200);
                    }
                }
                catch (Exception ex)
                {
                    // If polling throws, the stop flag is lowered, the coin device is tested, and
                    // settlement continues with whatever total was read before the failure.
                    BNRMainModule.BNRMainModule.ForceStopCashReceiving = false;
                    Logger?.LogInformation("[FinishPayment] Waiting coins exception: " + ex.Message);
                    _cp60000CoinRecycler?.TestDevice();
                }

                Logger?.LogInformation("[FinishPayment] _paymentFinishTokenSource cancel");
                // The acceptor tasks were started with this token, so cancelling it is what stops
                // them after a successful payment.
                _paymentFinishTokenSource?.Cancel();
                Logger?.LogInformation("[FinishPayment] Waiting payment process finish.");
                // Blocks until both devices report idle, or until GetDevicesTransactionStatus
                // gives up after its poll limit.
                WaitDevicesPaymentFinish();
                Logger?.LogInformation($"[FinishPayment] Before request _coinAccepted = {_coinAccepted}!!!!!!!!");
                Logger?.LogInformation("[FinishPayment] FUCKING AGAIN MONEY IN REQUEST!!!!!!!!");
                // The coin total is read again after the devices go idle, so coins counted during
                // shutdown are part of the change calculation.
                if (UseCoinRecycler)
                    _coinAccepted = _cp60000CoinRecycler.CoinAcceptor.RequestMoneyIn();
                Logger?.LogInformation($"[FinishPayment] After request _coinAccepted = {_coinAccepted}!!!!!!!!");
                Logger?.LogInformation("[FinishPayment] Cash in end start.");
                // If cash-in cannot be closed, no change is paid. The host gets a PayoutResponse
                // for the whole inserted amount with IsComplete false.
                var cashInEndResult = _bnrMainModule.CashInEndOperation();
                Logger?.LogInformation($"[FinishPayment] Cash in end result: {cashInEndResult}");
                if (!cashInEndResult)
                {
                    Actions.OnTransportError?.Invoke();
                    Logger?.LogError("[FinishPayment] Bnr error during cash in end operation.");
                    _deviceErrors.Add(new DeviceError()
                    {
                        CreatedAt = DateTime.Now,
                        Description = "Bnr error during cash in end operation.",
                        DeviceType = DeviceType.CashCyclingModule,
                        ErrorType = ErrorType.Info,
                        Key = "bnr_cashInEnd_error"
                    });
                    // Both InsertedMoney and PayoutAmount are the whole inserted amount in major
                    // units: 2000 in notes and 300 in coins with multiplier 100 give 23.
                    Actions.OnResponse?.Invoke(new PayoutResponse()
                    {
                        InsertedMoney = (_cashAccepted + _coinAccepted) / Multiplier,
                        IsComplete = false,
                        IsNotEnoughMoney = false,
                        PayoutAmount = (_cashAccepted + _coinAccepted) / Multiplier,
                        PayoutType = PayoutType.Common,
                        TransactionId = _transactionId

                    });
                    // This exit clears only the flags and the transaction type. The totals, target
                    // and token sources are reset by the next ProceedPay.
                    BNRMainModule.BNRMainModule.ForceStopCashReceiving = false;
                    _transactionType = TransactionType.None;
                    _isDispenseInProgress = default;
                    return;
                }

                // The total is captured before the counters are zeroed, and only this local is
                // used for the change and the responses that follow.
                var totalAcceptedAmount = _coinAccepted + _cashAccepted;
                Logger?.LogInformation(
                        $"[FinishPayment] Accepted amount : {GetNormalizedAmount(totalAcceptedAmount)}, target amount : {_sessionAmount / 100M}.");
                // The counters are zeroed before dispensing starts, with the type still Payment
                // until the next step.
                _coinAccepted = 0;
                _cashAccepted = 0;
                try
                {
                    try
                    {
                        // Change is computed in minor units: 2000 accepted against a 1250 target
                        // gives 750 to dispense.
                        var restAmount = (int)(totalAcceptedAmount - _sessionAmount);
                        Logger?.LogInformation($"[FinishPayment] Rest amount : {restAmount} {CurrencyCode}");
                        Logger?.LogInformation("[FinishPayment] Dispensing rest...");
                        // Switching to Rest before dispensing means accept handlers no longer call
                        // CheckAcceptedAmount, and the lock's type check turns away any settlement
                        // that was waiting.
                        _transactionType = TransactionType.Rest;

                        // DispenseRest reports partial or failed payouts itself. A false result
                        // therefore sends no PayCompleteModel and no OnPaymentFinish.
                        var restDispensed = DispenseRest(restAmount, PayoutType.Common);
                        if (restDispensed)
                        {
                            // The flag is cleared before the success responses are sent, so a
                            // ProceedPay started by the host from those callbacks is not refused
                            // by the flag check.
                            _isDispenseInProgress = false;
                            Actions.OnResponse?.Invoke(new CommandStatusResponse
                            {
                                IsOperationExecuted = true,
                                CommandInfo = new PayCompleteModel
                                {
                                    InsertedMoney = totalAcceptedAmount / Multiplier,
                                    Payout = (decimal)restAmount / Multiplier
                                }
                            });
                            Actions.OnPaymentFinish?.Invoke("Ok");
                        }
                    }
                    catch (BnrDispenseAmountException ex)
                    {
                        Logger?.LogError(ex, $"[FinishPayment] EXCEPTION: {ex.Message}");
                        Actions.OnTransportError?.Invoke();
                        Actions.OnResponse?.Invoke(new PayoutResponse()
                        {
                            InsertedMoney = totalAcceptedAmount / Multiplier,
                            IsComplete = false,
                            IsNotEnoughMoney = ex.IsNoEnoughMoney,
                            PayoutAmount = ex.PayoutAmount,
                            TransactionId = _transactionId
                    });
                    }
                    catch (Exception ex)
                    {
                        // Any other failure during dispensing is only logged and reported as a
                        // transport error; no payout response is built for it.
                        Logger?.LogError(ex, $"[FinishPayment] EXCEPTION: {ex.Message}");
                        Actions.OnTransportError?.Invoke();
                    }

                }
                finally
                {
                    Logger?.LogError("[FinishPayment] ClearCashInCallbacks!!!!!!!!!!!!");
                    // Runs whether dispensing succeeded, fell short or threw. Removing the accept
                    // handlers means later note or coin events reach no payment handler until
                    // ProceedPay subscribes again.
                    BNRMainModule.BNRMainModule.ForceStopCashReceiving = false;
                    ClearCashInCallbacks();
                }

                // The target and totals are cleared, and DisposeTokens also clears the static
                // dispense flag, so the instance is ready for the next ProceedPay.
                _sessionAmount = 0;
                _coinAccepted = 0;
                _cashAccepted = 0;
                Logger?.LogInformation("[FinishPayment] Payment finished.");
                Logger?.LogInformation("[FinishPayment] Closing devices sessions...");
                DisposeTokens();
                Logger?.LogInformation("[FinishPayment] TransactionType.None");
                _transactionType = TransactionType.None;
                _isDispenseInProgress = default;
                BNRMainModule.BNRMainModule.ForceStopCashReceiving = false;
            }
        }

        /// <summary>
        /// Same as TestDevice, including its side effects: a running upload is cancelled and a
        /// running collection is finished before the test.
        /// </summary>
        public Task<CashRecyclerConnectionStatus> GetDeviceStatus()
        {
            return TestDevice();
        }

        /// <summary>
        /// Returns synchronously through Task.FromResult. A missing module gives Offline without
        /// testing. Only DeviceTransportException is caught; any other exception from a device test
        /// reaches the caller.
        /// </summary>
        public Task<CashRecyclerConnectionStatus> TestDevice()
        {
            CheckMoneyUploadingTransaction();
            CheckMoneyCollectingTransaction();

            if (_bnrMainModule == null)
            {
                Logger?.LogError("[Cpi] Bnr device not initialized.");
                return Task.FromResult(CashRecyclerConnectionStatus.Offline);
            }

            if (UseCoinRecycler && _cp60000CoinRecycler == null)
            {
                Logger?.LogError("[Cpi] Bcr device not initialized.");
                return Task.FromResult(CashRecyclerConnectionStatus.Offline);
            }

            // Each test run starts with an empty error list, so only errors found in this run are
            // reported.
            _deviceErrors = new List<DeviceError>();

            bool bnrStatus;
            try
            {
                // TestDevice on the module returns a bool. Only a DeviceTransportException makes
                // the method return Offline before the coin recycler is tested.
                bnrStatus = _bnrMainModule.TestDevice();
            }
            catch (DeviceTransportException e)
            {
                Logger?.LogError(e, e.Message);
                _deviceErrors.Add(new DeviceError()
                {
                    CreatedAt = DateTime.Now,
                    Description = "Bnr error. " + e.Message,
                    DeviceType = DeviceType.CashCyclingModule,
                    ErrorType = ErrorType.Info,
                    Key = "bnr_device_transport_exception"
                });
                Actions.OnTransportError?.Invoke();
                Logger?.LogWarning("[Cpi bnr] test device. Bnr test failed ");
                return Task.FromResult(CashRecyclerConnectionStatus.Offline);
            }

            // When the coin recycler is not used its status counts as good, and only the BNR
            // result decides the outcome.
            var bcrStatus = !UseCoinRecycler;
            if (UseCoinRecycler)
            {
                try
                {
                    bcrStatus = _cp60000CoinRecycler.TestDevice();
                    Logger?.LogInformation($"[Cpi bnr] Bcr device status : {bcrStatus}");
                }
                catch (DeviceTransportException e)
                {
                    Logger?.LogError(e, e.Message);
                    Actions.OnTransportError?.Invoke();
                    _deviceErrors.Add(new DeviceError()
                    {
                        CreatedAt = DateTime.Now,
                        Description = "Bnr error. " + e.Message,
                        DeviceType = DeviceType.CoinRecycle,
                        ErrorType = ErrorType.Info,
                        Key = "bcr_device_transport_exception"
                    });
                    Logger?.LogWarning("[Cpi bnr] test device. Bcr test failed ");
                    return Task.FromResult(CashRecyclerConnectionStatus.Offline);
                }
            }

            Logger?.LogWarning($"[Cpi bnr] test device. Bnr status : {bnrStatus}. Bcr status : {bcrStatus}. Is BCR connected: {UseCoinRecycler}");
            // With the coin recycler, both results must be true; for example BNR true and BCR
            // false gives Offline and raises a transport error below.
            var result = (UseCoinRecycler  ? (bnrStatus & bcrStatus) : bnrStatus)
                ? CashRecyclerConnectionStatus.Online
                : CashRecyclerConnectionStatus.Offline;
            Logger?.LogWarning($"[Cpi bnr] test device. Device status : {result} ");
            if (result != CashRecyclerConnectionStatus.Online)
                Actions.OnTransportError?.Invoke();
            return Task.FromResult(result);
        }

        /// <summary>
        /// Cancelling the internal source cancels the linked upload token, which ends the wait loop
        /// inside MoneyUploading and lets it finish.
        /// </summary>
        private void CheckMoneyUploadingTransaction()
        {
            if (_transactionType == TransactionType.MoneyUploading)
            {
                _moneyUploadingCancellationSource.Cancel();
            }
        }

        private void CheckProccedPayment()
        {
            if (_transactionType == TransactionType.Payment)
            {
                _paymentCancellationTokenSource?.Cancel();
                WaitMoneyUploadingFinish();
                RollBackCashInTransaction();
            }
        }

        /// <summary>
        /// Cancels any payout token and finishes the collection, which sends the collection model
        /// to the host and sets the type back to None.
        /// </summary>
        private void CheckMoneyCollectingTransaction()
        {
            if (_transactionType == TransactionType.MoneyCollecting)
            {
                _payoutCancellationTokenSource?.Cancel();
                FinishMoneyCollection();
            }
        }

        /// <summary>
        /// Pays out an amount given in major units, splitting it between notes and coins. It
        /// reports nothing to the host and leaves the transaction type set to Rest when it returns.
        /// </summary>
        public void Payout(decimal amount, char[] currency = null)
        {
            WaitDeviceEnabledStatus();
            // With the type set to Rest, IsDeviceAvailable reports false and the accept handlers
            // do not check payment amounts while the payout runs.
            _transactionType = TransactionType.Rest;
            var devicesOperational = MakeDevicesOperational();
            if (!devicesOperational)
                return ;

            // totalAmount is in minor units; with a multiplier of 100, an amount of 15 gives 1500.
            // The BNR module picks its share of notes, and the coins cover the rest.
            var totalAmount = amount * Multiplier;
            var banknotesAmount = _bnrMainModule.GetChange((int)totalAmount);

            Logger?.LogInformation($"[CpiBNR] Rest cash amount : {banknotesAmount}");
            // Example: 15 with multiplier 100 gives 1500. If GetChange returns 1000, the coins
            // must pay 500.
            var coinAmount = totalAmount - banknotesAmount;
            Logger?.LogInformation($"[CpiBNR] Rest coin amount : {coinAmount}");
            // This source is local and never cancelled, so the note dispense here cannot be
            // stopped from outside.
            var payoutCancellationTokenSource = new CancellationTokenSource();
            var payoutCancellationToken = payoutCancellationTokenSource.Token;
            if (banknotesAmount > 0)
                _bnrMainModule.DispenseAmount(banknotesAmount, payoutCancellationToken);
            
            if (!UseCoinRecycler)
                return;
            if (coinAmount > 0)
            {
                var coinPayoutResult = _cp60000CoinRecycler?.DispenseAmount(coinAmount);
                // If no coin recycler was created, the null-conditional call returns null and this
                // member access throws.
                if (coinPayoutResult.UnpaidAmount != 0)
                {
                    Logger?.LogInformation($"[CpiBNR] Error during dispensing change. Paid - {coinPayoutResult.PaidAmount}, unpaid - {coinPayoutResult.UnpaidAmount}.");
                    return;
                }
            }  
            Logger?.LogInformation("[CpiBNR] Rest dispensing finished.");
            Logger?.LogInformation($"[CpiBNR] Starting cash payout {amount} {CurrencyCode}");
            _paymentCancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// sum is in major units. The method checks that the devices are online, clears old accept
        /// handlers, waits for availability, and sets up totals, target and transaction id. It then
        /// subscribes the payment handlers, re-initializes the BNR, creates fresh token sources and
        /// starts both acceptors.
        /// </summary>
        public void ProceedPay(decimal sum)
        {
            // A call that arrives while change is being dispensed is ignored without any response
            // to the host.
            if (_isDispenseInProgress)
                return;

            Logger?.LogInformation("[ProceedPay] START!!!!!!!!!!");
            BNRMainModule.BNRMainModule.ForceStopCashReceiving = false;
            _isDispenseInProgress = default;

            // Blocks on the task result; GetInfo completes synchronously, so this does not wait on
            // another thread.
            string deviceInfo = GetInfo().Result;
            int counter = 0;
            // Device info is checked up to three times, running TestDevice between tries; the
            // payment starts only if "Status : OnLine" (the BNR) and, with the coin recycler,
            // "Status : True" appear in the text.
            while ((UseCoinRecycler && !deviceInfo.Contains("Status : True") || !deviceInfo.Contains("Status : OnLine")) && counter < 3)
            {
                Logger?.LogError($"[ProceedPay] Payment problems!!!!!!!!!!");
                counter++;
                Logger?.LogError($"[ProceedPay] Counter");

                // Each retry runs a full TestDevice, which also replaces the error list and
                // cancels any running upload.
                var status = TestDevice().Result;
                Logger?.LogError($"[ProceedPay] Status: {status}");
                deviceInfo = GetInfo().Result;
                Logger?.LogError($"[ProceedPay] Payment problems!!!!!!!!!!");
                Logger?.LogError($"[ProceedPay] Payment problems!!!!!!!!!!");
                Logger?.LogError($"[ProceedPay] Payment problems!!!!!!!!!!");
                Logger?.LogError($"[ProceedPay] Payment problems!!!!!!!!!!");
                Logger?.LogError($"[ProceedPay] Payment problems!!!!!!!!!!");
                Logger?.LogError($"[ProceedPay] Payment problems!!!!!!!!!!");
                Logger?.LogError($"[ProceedPay] Payment problems!!!!!!!!!!");
                Logger?.LogError($"[ProceedPay] Payment problems!!!!!!!!!!");
                Logger?.LogError($"[ProceedPay] Payment problems!!!!!!!!!!");
                Logger?.LogError($"[ProceedPay] Payment problems!!!!!!!!!!");
            }

            // && binds tighter than ||, so the BNR text is required in every configuration and the
            // coin text only when a coin recycler is used. On failure nothing about the session
            // has been changed yet.
            if (UseCoinRecycler && !deviceInfo.Contains("Status : True") || !deviceInfo.Contains("Status : OnLine"))
            {
                Actions.OnTransportError?.Invoke();
                return;
            }
            Logger?.LogInformation($"[ProceedPay] Device connected!!!");
            Logger?.LogInformation($"[BNR ProceedPay] paymnet cancellation token: " + $"{_paymentCancellationTokenSource?.IsCancellationRequested}");
            Logger?.LogInformation($"[BNR ProceedPay] paymnet finich token: " + $"{_paymentFinishTokenSource?.IsCancellationRequested}");
            Logger?.LogError("[ProceedPay] ClearCashInCallbacks!!!!!!!!!!!!");
            // Handlers left from an earlier payment or upload are removed first, so the
            // subscriptions below are not added twice.
            ClearCashInCallbacks();
            Logger?.LogInformation("BNR [ProceedPay] end clear cash in callbacks");
            Logger?.LogInformation("BNR [ProceedPay] begin wait device enabled status");
            // If the devices stay busy past the timeout, this forces the type to None and the
            // payment goes ahead anyway.
            WaitDeviceEnabledStatus();
            Logger?.LogInformation("BNR [ProceedPay] end wait device enabled status");
            _coinAccepted = 0;
            _cashAccepted = 0;

            _transactionType = TransactionType.Payment;

            // A new id per payment; every response from this payment and its settlement carries
            // it.
            _transactionId = Guid.NewGuid();
            // _sessionAmount is held in minor units: a sum of 12.50 becomes 1250. The (int) cast
            // truncates, so 12.505 also becomes 1250.
            _sessionAmount = (int)(sum * 100);  // parameter "sum" always in hryvnas, so we need to multiply it on hundred

            Logger?.LogInformation($"[ProceedPay] sum: {sum}; Multiplier: {Multiplier}; _sessionAmount: {_sessionAmount}; CurrencyCode: {CurrencyCode}");

            Logger?.LogInformation($"[ProceedPay] _paymentCancellationTokenSource is null: {_paymentCancellationTokenSource == null}");
            Logger?.LogInformation($"[ProceedPay] _paymentCancellationTokenSource is canceled: {_paymentCancellationTokenSource?.IsCancellationRequested ?? false}");
            Logger?.LogInformation($"[ProceedPay] _paymentFinishTokenSource is null: {_paymentFinishTokenSource == null}");
            Logger?.LogInformation($"[ProceedPay] _paymentFinishTokenSource is canceled: {_paymentFinishTokenSource?.IsCancellationRequested ?? false}");

            // Handlers are added again after ClearCashInCallbacks removed them, so each accepted
            // note or coin raises exactly one callback during this payment.
            _bnrMainModule.OnAmountAccept += OnAmountAccepted;

            // The coin delegate was set to null by ClearCashInCallbacks, so this leaves
            // OnCoinAccepted as its only handler.
            if (UseCoinRecycler)
                _cp60000CoinRecycler.OnCoinAccept += OnCoinAccepted;

            // The BNR is initialized again here. If that fails, the method returns with the type
            // set to Payment and handlers attached, but before tokens are created and before
            // OnPaymentStart is sent.
            var readyToReceiveMoney = MakeDevicesOperational();
                if (!readyToReceiveMoney)
                    return;

            _paymentCancellationTokenSource = new CancellationTokenSource();
            _paymentFinishTokenSource = new CancellationTokenSource();
            // The host learns the payment has started only after both token sources exist and
            // before the acceptor tasks are launched.
            Actions.OnPaymentStart?.Invoke("Cpi", "Ok");

            Logger?.LogInformation($"[ProceedPay] Start accepting cash");
            // Both acceptors run on their own tasks. The finish token stops them once the target
            // is reached, and the cancellation token stops them when the payment is cancelled.
            Task.Factory.StartNew(() => _bnrMainModule.AcceptAmount(_paymentFinishTokenSource.Token, _paymentCancellationTokenSource.Token), _paymentFinishTokenSource.Token);
            Logger?.LogInformation($"[ProceedPay] Use coin recycler: {UseCoinRecycler}");
            if (UseCoinRecycler)
            {
                Logger?.LogInformation("[ProceedPay] Start accepting coins");
                Task.Factory.StartNew(() => _cp60000CoinRecycler.AcceptAmount(_paymentFinishTokenSource.Token, _paymentCancellationTokenSource.Token), _paymentFinishTokenSource.Token);
            }
        }

        /// <summary>
        /// true - успешно завершено.
        /// </summary>
        /// <returns></returns>
        public Task<bool> CancelProceedPay()
        {
            // Cancels the payment, waits for the devices to go idle, rolls back what was inserted,
            // and then clears the target, type, tokens and accept handlers. It returns true when
            // all of this completes; on any exception it reports a failed CommandStatusResponse
            // and returns false.
            try
            {
                // Cancellation comes first so the acceptors stop before RollBackCashInTransaction
                // reads the accepted totals.
                _paymentCancellationTokenSource?.Cancel();
                WaitDevicesPaymentFinish();
                RollBackCashInTransaction();
                _sessionAmount = 0;

                Logger?.LogInformation("[CancelProceedPay] TransactionType.None");
                _transactionType = TransactionType.None;
                DisposeTokens();
                Logger?.LogError("[FinishPayment] ClearCashInCallbacks!!!!!!!!!!!!");
                ClearCashInCallbacks();
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "[Cpi bnr] Error during proceed pay cancellation. " + ex.Message);
                Actions.OnResponse?.Invoke(new CommandStatusResponse()
                {
                    CommandInfo = "Error during proceed pay cancellation. " + ex.Message,
                    Exception = ex,
                    IsOperationExecuted = false
                });
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Ends a payment without a rollback: it cancels, waits for idle, closes cash-in and clears
        /// the target, type and tokens. The accepted totals and accept handlers are left unchanged.
        /// Errors are reported to the host, and the returned task always completes.
        /// </summary>
        public Task EndTransaction()
        {
            try
            {
                Logger?.LogWarning($"[Cpi] End transaction - starting transaction cancellation");
                _paymentCancellationTokenSource?.Cancel();
                Logger?.LogWarning($"[Cpi] End transaction - payment token canceled");
                Logger?.LogWarning($"[Cpi] End transaction - waiting payment transaction finishing");
                WaitDevicesPaymentFinish();
                Logger?.LogWarning($"[Cpi] End transaction - payment finished");

                Logger?.LogWarning($"[Cpi] End transaction - starting cash in end operation");
                var result = _bnrMainModule.CashInEndOperation();
                Logger?.LogWarning($"[Cpi] End transaction - cash in end operation finished - {result}");

                _sessionAmount = 0;


                Logger?.LogInformation("[EndTransaction] TransactionType.None");
                _transactionType = TransactionType.None;
                DisposeTokens();
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "[Cpi bnr] Error during proceed pay cancellation. " + ex.Message);
                Actions.OnResponse?.Invoke(new CommandStatusResponse()
                {
                    CommandInfo = "Error during proceed pay cancellation. " + ex.Message,
                    Exception = ex,
                    IsOperationExecuted = false
                });
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports and returns what was inserted, in one of three ways: nothing accepted, escrow
        /// already emptied so the total is paid from the recyclers, or escrow rolled back with
        /// coins returned separately. Example: 2000 in notes and 300 in coins with multiplier 100
        /// give moneyIn 23.
        /// </summary>
        private void RollBackCashInTransaction()
        {
            // moneyIn is in major units for the host; the rollback decisions below use the sums
            // kept in minor units.
            var moneyIn = (_coinAccepted + _cashAccepted)/Multiplier;
            if (_coinAccepted + _cashAccepted == 0)
            {
                // With nothing inserted, a single complete rollback response with zero amounts is
                // sent and cash-in is closed.
                Actions.OnResponse?.Invoke(new PayoutResponse()
                {
                    InsertedMoney = 0,
                    IsComplete = true,
                    IsNotEnoughMoney = false,
                    PayoutAmount = 0,
                    PayoutType = PayoutType.EmptyEscrowRollback,
                    TransactionId = _transactionId  
                });
                Logger?.LogWarning("[Cpi bnr] No money was accepted.");
                _bnrMainModule.CashInEndOperation();
            }
            else
            {
                Logger?.LogWarning($"[Cpi bnr] Accepted amount: {moneyIn}");
                // This first response announces the inserted amount before any return has
                // happened, with IsComplete false. The branches below send the final outcome.
                Actions.OnResponse?.Invoke(new PayoutResponse()
                {
                    InsertedMoney = moneyIn,
                    IsComplete = false,
                    IsNotEnoughMoney = false,
                    PayoutAmount = 0,
                    PayoutType = PayoutType.EmptyEscrowRollback,
                    TransactionId = _transactionId
                });

                
                // Once the escrow has been emptied, the inserted notes cannot be handed back. The
                // accepted total is paid out from the recyclers instead.
                if (_bnrMainModule.IsEscrowEmptied)
                {
                    Logger?.LogWarning("[Cpi bnr] bnr escrow was emptied. Trying to dispense change from recyclers");
                    _bnrMainModule.CashInEndOperation();
                    // The full total is paid back in minor units. A fresh token source is created
                    // because the caller has just cancelled the previous one, and DispenseRest
                    // takes its token from this field.
                    var rest = (int)(_cashAccepted + _coinAccepted);
                    _paymentCancellationTokenSource = new CancellationTokenSource();
                    DispenseRest(rest, PayoutType.EmptyEscrowRollback);
                }
                else
                {
                    Logger?.LogWarning("[Cpi bnr] Payment transaction rollback");
                    Logger?.LogWarning("[Cpi bnr] BNR payment transaction rollback");
                    // Otherwise the escrow is returned as it is. A separate response reports the
                    // coins, plus the BNR payout when a coin recycler is in use.
                    var bnrRollBackResult = _bnrMainModule.TransactionRollback();
                    // The BNR's own rollback response is forwarded with this session's id and
                    // inserted amount, and then a combined response follows.
                    bnrRollBackResult.TransactionId = _transactionId;
                    _bnrMainModule.CashInEndOperation();
                    Logger?.LogWarning($"[Cpi bnr] BNR payout amount: {bnrRollBackResult.PayoutAmount}");
                    bnrRollBackResult.InsertedMoney = moneyIn;
                    Actions.OnResponse?.Invoke(bnrRollBackResult);
                    if (UseCoinRecycler)
                    {
                        Logger?.LogWarning("[Cpi bnr] BCR payment transaction rollback");
                        var coinRollBackResult = _cp60000CoinRecycler.TransactionRollback();
                        Logger?.LogWarning($"[Cpi bnr] BCR payout amount: {coinRollBackResult.PaidAmount}");
                        var response = new PayoutResponse()
                        {
                            InsertedMoney = moneyIn,
                            IsComplete = true,
                            IsNotEnoughMoney = coinRollBackResult.UnpaidAmount != 0,
                            PayoutAmount = (coinRollBackResult.PaidAmount / Multiplier) + bnrRollBackResult.PayoutAmount,
                            PayoutType = PayoutType.EmptyEscrowRollback,
                            TransactionId = _transactionId
                        };
                        Actions.OnResponse?.Invoke(response);
                    }
                    else
                    {
                        Actions.OnResponse?.Invoke(new PayoutResponse()
                        {
                            InsertedMoney = moneyIn,
                            IsComplete = true,
                            IsNotEnoughMoney = false,
                            PayoutAmount = bnrRollBackResult.PayoutAmount,
                            PayoutType = PayoutType.EmptyEscrowRollback,
                            TransactionId = _transactionId
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Pays restAmount, given in minor units, with notes first and then coins, and reports
        /// through PayoutResponse. Example: 750 with 500 in notes and 250 paid in coins returns
        /// true. If the coins pay only 200, a shortage of 50 is reported and false is returned.
        /// Without a coin recycler the coin part is not paid, so that case is reported as a
        /// shortage.
        /// </summary>
        private bool DispenseRest(int restAmount, PayoutType payoutType)
        {
            // The transaction status is cleared first so the BNR will accept a dispense command.
            // GetChange returns the part of restAmount it can pay in notes, and the remainder goes
            // to coins: 750 with 500 in notes leaves 250 in coins.
            _bnrMainModule.ResetTransactionStatus();
            var bnrRemainingAmount = _bnrMainModule.GetChange(restAmount);
            Logger?.LogInformation($"[CpiBNR] Rest cash amount : {bnrRemainingAmount}");
            var coinRemainingAmount = (decimal)(restAmount - bnrRemainingAmount);
            Logger?.LogInformation($"[CpiBNR] Rest coin amount : {coinRemainingAmount}");
            // The coin device is restarted and given 100 ms before anything is dispensed.
            _cp60000CoinRecycler?.RestartDevice();
            Thread.Sleep(100);
            // This reads _paymentCancellationTokenSource.Token, so a payment token source must
            // exist when this is called.
            var cancellationToken = _paymentCancellationTokenSource.Token;
            var paidAmount = 0;
            if (bnrRemainingAmount > 0)
            {
                try
                {
                    // DispenseAmount returns the amount paid in notes, which starts the running
                    // paid total used in the shortage check below.
                    paidAmount += _bnrMainModule.DispenseAmount(bnrRemainingAmount, cancellationToken);
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex, "[Cpi bnr] Error during rest dispensing. " + ex.Message);
                    DeviceErrors.Add(new DeviceError()
                    {
                        CreatedAt = DateTime.Now,
                        Description = ex.Message,
                        DeviceType = DeviceType.CashCyclingModule,
                        ErrorType = ErrorType.Info,
                        Key = "rest_dispensing_error"
                    });
                    // A note failure ends the method at once, so no coins are dispensed in that
                    // case and the partial amount is reported as short.
                    Actions.OnResponse?.Invoke(new PayoutResponse()
                    {
                        InsertedMoney = (decimal)restAmount / Multiplier,
                        IsComplete = true,
                        IsNotEnoughMoney = true,
                        PayoutAmount = (decimal)paidAmount / Multiplier,
                        PayoutType = payoutType,
                        TransactionId = _transactionId
                    });
                    return false;
                }
            }

            if (coinRemainingAmount > 0 && UseCoinRecycler)
            {
                Logger?.LogInformation("[CpiBNR] Start DispenseAmount coins.");
                var coinPayoutResult = _cp60000CoinRecycler?.DispenseAmount(coinRemainingAmount);
                Logger?.LogInformation("[CpiBNR] End DispenseAmount coins.");
                // The null-conditional chain makes this false when there is no coin recycler
                // result, and then coins add nothing to the paid total.
                if (coinPayoutResult?.PaidAmount != null)
                {
                    paidAmount = paidAmount + (int)coinPayoutResult?.PaidAmount;
                    if (coinPayoutResult.UnpaidAmount != 0)
                    {
                        Logger?.LogInformation($"[CpiBNR] Error during dispensing change. Paid - {coinPayoutResult.PaidAmount}, unpaid - {coinPayoutResult.UnpaidAmount}.");
                    }
                }
                Logger?.LogInformation("[CpiBNR] Action invoking");
                // This intermediate response is sent whenever a coin dispense is attempted, with
                // IsComplete false. The complete or shortage response follows it.
                Actions.OnResponse?.Invoke(new PayoutResponse()
                {
                    InsertedMoney = (decimal)restAmount / Multiplier,
                    IsComplete = false,
                    IsNotEnoughMoney = false,
                    PayoutAmount = (decimal)paidAmount / Multiplier,
                    PayoutType = payoutType,
                    TransactionId = _transactionId
                });
            }

            // A partial payout is reported with IsNotEnoughMoney and returns false, so the caller
            // does not report the payment as finished.
            if (paidAmount < restAmount && restAmount!=0)
            {
                Logger?.LogError($"[Cpi bnr] Error during change dispensing. Paid amount - {paidAmount}, unpaid amount - {restAmount-paidAmount}");
                Actions.OnResponse?.Invoke(new PayoutResponse()
                {
                    InsertedMoney = (decimal)restAmount / Multiplier,
                    IsComplete = true,
                    IsNotEnoughMoney = true,
                    PayoutAmount = (decimal)paidAmount / Multiplier,
                    PayoutType = payoutType,
                    TransactionId = _transactionId
                });
                return false;
            }

            Logger?.LogInformation("[CpiBNR] Rest dispensing finished.");

            var payoutResponse = new PayoutResponse()
            {
                InsertedMoney = (decimal)restAmount / Multiplier,
                IsComplete = true,
                IsNotEnoughMoney = false,
                PayoutAmount = (decimal)paidAmount / Multiplier,
                PayoutType = payoutType,
                TransactionId = _transactionId
            };
            Actions.OnResponse?.Invoke(payoutResponse);
            Logger?.LogInformation("[CpiBNR] PayoutResponse : " + Newtonsoft.Json.JsonConvert.SerializeObject(payoutResponse));
            return true;
        }

        /// <summary>
        /// Must run before the per-item MoneyCollection calls and before FinishMoneyCollection,
        /// because they add to and send the model created here. The MoneyCollecting type also
        /// routes UpdateHopperValue to collection and makes TestDevice finish the collection.
        /// </summary>
        public void StartMoneyCollection()
        {
            WaitDeviceEnabledStatus();
            _transactionId = Guid.NewGuid();
            Logger?.LogInformation("[Cpi bnr] Starting money collection process");
            _transactionType = TransactionType.MoneyCollecting;
            Logger?.LogInformation("[Cpi bnr] Updating transaction type");
            Logger?.LogInformation("[Cpi bnr] Updating money collection response model");
            _moneyCollectingResponse = new MoneyCollectingResponse()
            {
                BanknotesInCashbox = new BanknotesModel { Banknotes = new List<MoneyModel>() },
                PayoutEmptyingResult = new PayoutEmptyingResult { NotesCounts = new List<MoneyModel>() }
            };
            Logger?.LogInformation("[Cpi bnr] Money collection process started");
        }

        /// <summary>
        /// Sends the result to the host and returns it. On any exception it sends a failed
        /// CommandStatusResponse and returns a null result.
        /// </summary>
        public Task<MoneyCollectingResponse> MoneyCollection(bool toFloatLevel)
        {
            try
            {
                // The object returned here has empty lists; the emptied notes are added to the
                // shared _moneyCollectingResponse instead.
                var response = DevicesMoneyCollection(toFloatLevel);
                Actions.OnResponse?.Invoke(response);
                return Task.FromResult(response);
            }
            catch (Exception ex)
            {
                Logger?.LogError("[Cpi bnr] Error during Money collection.");
                Actions.OnResponse?.Invoke(
                new CommandStatusResponse()
                {
                    CommandInfo = "MoneyCollection (cash to cash box) process",
                    Exception = ex,
                    IsOperationExecuted = false
                });
                return Task.FromResult((MoneyCollectingResponse)null);
            }
        }

        /// <summary>
        /// Empties one item. A "Loader" note entry sets the loader content to Count. Any other
        /// entry is sent to the coin recycler as a hopper to empty, which needs
        /// StartMoneyCollection to have created the collection model.
        /// </summary>
        public Task<MoneyCollectingResponse> MoneyCollection(MoneyModel moneyModel)
        {
            var response = new MoneyCollectingResponse();
            if (moneyModel.MoneyType == MoneyType.Money && moneyModel.Denomination.Contains("Loader"))
            {
                ResetLoadedContent((uint)moneyModel.Count);
                Actions?.OnResponse?.Invoke(new PayoutResponse()
                {
                    IsComplete = true,
                    PayoutAmount = moneyModel.Count * moneyModel.Value / 100,
                    PayoutType = PayoutType.Common,
                    TransactionId = _transactionId
                });
            }
            else
            {
                var payoutResult = _cp60000CoinRecycler.EmptyHopper(moneyModel, false);
                Logger?.LogInformation("[Cpi] Dispensing result : " + JsonConvert.SerializeObject( payoutResult));
                _moneyCollectingResponse.BanknotesInCashbox.Banknotes.Add(payoutResult);
                _moneyCollectingResponse.PayoutEmptyingResult.NotesCounts.Add(payoutResult);
                if (payoutResult != null)
                {
                    Actions?.OnResponse?.Invoke(new PayoutResponse()
                    {
                        IsComplete = true,
                        PayoutAmount = payoutResult.Count * payoutResult.Value / 100,
                        PayoutType = PayoutType.Common,
                        TransactionId = _transactionId
                    });
                    _cp60000CoinRecycler.RequestCashboxValue();
                    // The response lists the requested model, not the device result.
                    // TotalNotesInPayout is the sum of counts left in all hoppers after emptying.
                    response = new MoneyCollectingResponse()
                    {
                        PayoutEmptyingResult = new PayoutEmptyingResult
                        {
                            NotesCounts = new List<MoneyModel>() { moneyModel },
                            NotRecognizedNotesCount = 0,
                            TotalNotesInPayout = _cp60000CoinRecycler.GetHoppersMoneyModels().Sum(h => h.Count)
                        },
                        BanknotesInCashbox = new BanknotesModel()
                        {
                            Banknotes = new List<MoneyModel>() { moneyModel }
                        }
                    };
                }
            }
            // Sent for both branches, even when the hopper result was null.
            Actions.OnResponse?.Invoke(
                new CommandStatusResponse()
                {
                    CommandInfo = "MoneyCollection " + moneyModel.Denomination,
                    IsOperationExecuted = true
                });
            return Task.FromResult(response);
        }

        /// <summary>
        /// Re-initializes the BNR and empties its notes into the cashbox. If the BNR cannot be made
        /// operational, it returns an empty response without touching the collection model.
        /// </summary>
        private MoneyCollectingResponse DevicesMoneyCollection(bool toFloatLevel)
        {
            var response = new MoneyCollectingResponse();
            var devicesOperational = MakeDevicesOperational();
            if (!devicesOperational)
                return response;

            response.BanknotesInCashbox = new BanknotesModel();
            response.PayoutEmptyingResult = new PayoutEmptyingResult();
            Logger?.LogInformation("[Cpi bnr] Cash money collection.");
            var bnrCollectResult = CashMoneyCollection(toFloatLevel);
            Logger?.LogInformation("[Cpi bnr] Updating money collection model.");
            // If CashMoneyCollection gave up and returned null, AddRange throws
            // ArgumentNullException, which MoneyCollection turns into a failed
            // CommandStatusResponse.
            _moneyCollectingResponse.PayoutEmptyingResult.NotesCounts.AddRange(bnrCollectResult);
            Logger?.LogInformation("[Cpi bnr] Money collection finished.");
            return response;
        }

        private MoneyCollectingResponse UpdateExistingMoneyCollectionResponse(MoneyCollectingResponse resp, MoneyCollectingResponse ext)
        {
            if (ext.BanknotesInCashbox?.Banknotes != null)
                resp.BanknotesInCashbox.Banknotes.AddRange(ext.BanknotesInCashbox.Banknotes);

            if (ext.PayoutEmptyingResult?.NotesCounts != null)
                resp.PayoutEmptyingResult.NotesCounts.AddRange(ext.PayoutEmptyingResult.NotesCounts);

            if (ext.PayoutEmptyingResult?.NotRecognizedNotesCount != null)
                resp.PayoutEmptyingResult.NotRecognizedNotesCount += ext.PayoutEmptyingResult.NotRecognizedNotesCount;

            if (ext.PayoutEmptyingResult?.TotalNotesInPayout != null)
                resp.PayoutEmptyingResult.TotalNotesInPayout += ext.PayoutEmptyingResult.TotalNotesInPayout;

            return resp;
        }

        private MoneyCollectingResponse CoinMoneyCollection(bool emptyToFloatLevel = false, int value = 0)
        {
            Logger?.LogInformation("[Cpi bnr] Starting money collection for coins.");
            var hoppersContent = _cp60000CoinRecycler.DispenseAllHoppers(emptyToFloatLevel);
            hoppersContent = hoppersContent.Where(h => !string.IsNullOrWhiteSpace(h.Denomination) && h.Count > 0).ToList();
            Logger?.LogInformation("[Cpi bnr] Hopper dispensing finished.");
            Logger?.LogInformation("[Cpi bnr] Bcr updating cash box value.");
            var cashboxValue = _cp60000CoinRecycler.RequestCashboxValue();
            _cp60000CoinRecycler.ModifyCashboxValue(value);

            var response =  new MoneyCollectingResponse()
            {
                BanknotesInCashbox = new BanknotesModel()
                {
                    Banknotes = hoppersContent.ToList()
                },
                PayoutEmptyingResult = new PayoutEmptyingResult()
                {
                    NotesCounts = hoppersContent,
                    NotRecognizedNotesCount = 0,
                    TotalNotesInPayout = hoppersContent.Sum(h => h.Count)
                }
            };

            // The coin cashbox value is converted to a count of coins with value 10: a cashbox
            // value of 1500 gives 150.
            response.BanknotesInCashbox.Banknotes.Add(new MoneyModel()
            {
                Count = cashboxValue / 10,
                Denomination = "0.1 UAH",
                MaxCount = 1600,
                MoneyType = MoneyType.Coin,
                Value = 10
            });

            return response;
        }

        /// <summary>
        /// Returns the list from the BNR Empty call. Failures whose message does not mention XFS,
        /// and an XFS failure on the fourth call, return null without another try.
        /// </summary>
        private List<MoneyModel> CashMoneyCollection(bool emptyToFloatPoint = false, bool resetDepositCounters = true, int attempt = 0)
        {
            try
            {
                var result = _bnrMainModule.Empty(emptyToFloatPoint);

                _bnrMainModule.GetCashboxContent();
                return result;
            }
            catch(Exception ex)
            {
                // A failure whose message mentions XFS cancels the current BNR operation, waits
                // 500 ms and retries without emptying to float, up to three times.
                if (ex.Message.ToLower().Contains("xfs") && attempt < 3)
                {
                    _bnrMainModule.Cancel();
                    Task.Delay(500).Wait();
                    return CashMoneyCollection(false, true, attempt + 1);
                }
                return null;
            }
        }

        /// <summary>
        /// Note handler used only while uploading. It reports each note and counts it in the upload
        /// model, grouped by denomination. An existing entry grows by one per event, and a first
        /// occurrence adds the delivered model object as it is.
        /// </summary>
        private void OnMoneyUploadingAmountAccept(MoneyModel moneyModel)
        {
            Logger?.LogInformation("[Cpi] on money uploading cash accepted : " + moneyModel.Denomination);
            Actions.OnResponse?.Invoke(new CashInResponse() { Value = (double)(moneyModel.Value / Multiplier), MoneyType = moneyModel.MoneyType, Denomination = moneyModel.Denomination, TransactionId = _transactionId });
            if(_moneyUploadingResponse?.InsertedMoney != null)
            {
                var existingModel = _moneyUploadingResponse.InsertedMoney.FirstOrDefault(m => m.Denomination == moneyModel.Denomination);
                if (existingModel != null)
                    existingModel.Count += 1;
                else
                    _moneyUploadingResponse.InsertedMoney.Add(moneyModel);
            }
        }

        private bool EmptyNominal(MoneyModel moneyModel, int floatLevel)
        {
            if (moneyModel.MoneyType == MoneyType.Money)
            {
            }
            else
            {
                var result = _cp60000CoinRecycler.EmptyHopper(moneyModel, floatLevel);
                if (result != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Blocks until the upload is cancelled by the caller's token or by TestDevice. It then
        /// closes cash-in and builds the response in FinishMoneyUploading. If the devices could not
        /// be made operational, an empty response is returned and the finally block does nothing.
        /// </summary>
        public Task<MoneyUploadingResponse> MoneyUploading(CancellationToken cancellationToken)
        {
            MoneyUploadingResponse response = new MoneyUploadingResponse();
            var devicesOperational = false;
            try
            {
                WaitDeviceEnabledStatus();
                Logger?.LogInformation("[Cpi] starting money uploading process.");
                devicesOperational = MakeDevicesOperational();
                if (!devicesOperational)
                    return Task.FromResult(new MoneyUploadingResponse());

                // Only the coin total is reset here, because coin upload events are measured as
                // differences from it; notes are counted per event.
                _coinAccepted = 0;
                _transactionId = Guid.NewGuid();
                _isLoaderContentUpdated = false;
                _loaderContentValue = 0;
                // Uploading stops when either the caller's token or the internal source is
                // cancelled. TestDevice cancels the internal source while an upload is running.
                var moneyUploadingCancellationToken = _moneyUploadingCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _moneyUploadingCancellationSource.Token).Token;
                // This snapshot is what OnCoinCollectionAmountAccept compares against to name the
                // hopper that received a coin.
                _hoppersBalance = _cp60000CoinRecycler?.GetHoppersMoneyModels();
                Logger?.LogError("[FinishPayment] ClearCashInCallbacks!!!!!!!!!!!!");
                ClearCashInCallbacks();
                Logger?.LogInformation("[Cpi] Money uploading - cash in callback creared.");
                _bnrMainModule.OnAmountAccept += OnMoneyUploadingAmountAccept;
                Logger?.LogInformation("[Cpi] Money uploading - starting bnr cash in process.");
                Task.Factory.StartNew(() => _bnrMainModule.MoneyUploading(moneyUploadingCancellationToken), moneyUploadingCancellationToken);
                if (UseCoinRecycler)
                {
                    // Removing before adding keeps exactly one subscription when uploads are
                    // repeated on the same coin acceptor.
                    _cp60000CoinRecycler.CoinAcceptor.CanCancelMoneyUploading -= CanCancelMoneyUploading;
                    _cp60000CoinRecycler.CoinAcceptor.CanCancelMoneyUploading += CanCancelMoneyUploading;
                    // ClearCashInCallbacks has just set the coin delegate to null, so this handler
                    // is the only coin accept subscriber during the upload.
                    _cp60000CoinRecycler.OnCoinAccept += OnCoinCollectionAmountAccept;
                    Logger?.LogInformation("[Cpi] Money uploading - starting bcr money acception process.");
                    Task.Factory.StartNew<List<CoinCount>>(() => _cp60000CoinRecycler.MoneyUploading(moneyUploadingCancellationToken, 1), moneyUploadingCancellationToken);
                }
                // The type and response model are set after the acceptor tasks start. An accept
                // event that comes before the model exists is reported to the host but not
                // counted, because both handlers check the model for null.
                _transactionType = TransactionType.MoneyUploading;

                _moneyUploadingResponse = new MoneyUploadingResponse()
                {
                    AvaliableMoney = new List<MoneyModel>(),
                    InsertedMoney = new List<MoneyModel>(),
                    StartedAt = DateTime.Now
                };


                Logger?.LogInformation("[Cpi] Money uploading - waiting money uploading process cancelation.");
                // The one-second pause gives the acceptors time to become busy before the wait for
                // idle begins.
                Thread.Sleep(1000);
                // Loops every 50 ms until the linked token is cancelled, then waits for both
                // devices to go idle.
                WaitMoneyUploadingFinish();
            }
            catch(Exception ex)
            {
                Logger?.LogError(ex, "[Cpi] Error during money uploading transaction : " + ex.Message);
            }
            finally
            {
                // An upload that never started has nothing to finish.
                if (devicesOperational)
                {
                    Logger?.LogInformation("[Cpi] Money uploading - money uploading process canceled.");
                    _bnrMainModule.CashInEndOperation();
                    response = FinishMoneyUploading();
                }
            }
            return Task.FromResult(response);
        }

        /// <summary>
        /// Passes the coin acceptor's "can cancel" state to the host as the success flag of a
        /// status response.
        /// </summary>
        private void CanCancelMoneyUploading(bool isEnabled)
        {
            Actions?.OnResponse?.Invoke(new CommandStatusResponse()
            {
                CommandInfo = "MoneyUploadingEnableState",
                IsOperationExecuted = isEnabled
            });
        }

        /// <summary>
        /// Fills in the available stock, applies a pending loader update, sends the upload model
        /// and a status response, then resets the internal token source and the type. A failure
        /// reading the stock is only logged, and the response is still sent.
        /// </summary>
        private MoneyUploadingResponse FinishMoneyUploading()
        {
            try
            {
                var payoutNominals = GetPayoutNominals();
                Logger?.LogInformation($"[Cpi] GetPayoutNominals: "+JsonConvert.SerializeObject(payoutNominals,Formatting.Indented));
                _moneyUploadingResponse.AvaliableMoney = payoutNominals;
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex.Message);
            }
            _moneyUploadingResponse.CompletedAt = DateTime.Now;
            if (_isLoaderContentUpdated)
            {
                Logger?.LogInformation("[Cpi] Money uploading - updating loader content.");
                ResetLoadedContent((uint)_loaderContentValue);
                // The loader entry uses a fixed Value of 5000 and MaxCount of 100, with Count
                // equal to the requested loader value.
                _moneyUploadingResponse.InsertedMoney.Add(new MoneyModel()
                {
                    Count = _loaderContentValue,
                    Denomination = "Loader",
                    MaxCount = 100,
                    MoneyType = MoneyType.Money,
                    Value = 5000
                });
                _loaderContentValue = 0;
                _isLoaderContentUpdated = false;
            }
            Actions?.OnResponse?.Invoke(_moneyUploadingResponse);
            Actions?.OnResponse?.Invoke(new CommandStatusResponse()
            {
                CommandInfo = "MoneyUploading process",
                IsOperationExecuted = true
            });
            
            Logger?.LogWarning("[Cpi] Money uploading response : " + JsonConvert.SerializeObject(_moneyUploadingResponse));
            if (UseCoinRecycler)
            {
                Logger?.LogWarning($"[Cpi bnr] bcr cash box value : {_cp60000CoinRecycler.RequestCashboxValue()}");
            }
            Logger?.LogInformation("[Cpi] Money uploading - SENDING money uploading response.");
            Logger?.LogInformation("[Cpi] Money uploading - money uploading response - " + JsonConvert.SerializeObject(_moneyUploadingResponse) + ".");
            // The internal source is replaced with a new one because it may have been cancelled,
            // and a cancelled source would end the next upload at once.
            _moneyUploadingCancellationSource?.Dispose();
            _moneyUploadingCancellationSource = new CancellationTokenSource();
            _transactionType = TransactionType.None;
            return _moneyUploadingResponse;
        }

        /// <summary>
        /// Coin handler used only while uploading. A reported total that is not larger than the
        /// last one is ignored, so repeated events with the same total add nothing.
        /// </summary>
        private void OnCoinCollectionAmountAccept(decimal moneyIn)
        {
            Logger?.LogInformation($"[OnCoinCollectionAmountAccept] Coin accepted: {moneyIn}");
            Logger?.LogInformation("[Cpi] On money uploading - coin accepted");
            var diff = moneyIn - _coinAccepted;
            if (diff > 0)
            {
                Logger?.LogInformation($"[CpiBNR] {diff} coin entered");
                if (_moneyUploadingResponse?.InsertedMoney != null)
                {
                    // Coins inserted during uploading are grouped by value, so each distinct value
                    // gets one entry whose count goes up with every coin.
                    var model = _moneyUploadingResponse?.InsertedMoney?.FirstOrDefault(m => m.Value == diff);
                    if (model != null)
                        model.Count += 1;
                    else
                        _moneyUploadingResponse?.InsertedMoney.Add(new MoneyModel()
                        {
                            Count = 1,
                            Denomination = $"{diff /100} {this.CurrencyCode}",
                            MoneyType = MoneyType.Coin,
                            Value = diff,
                        });
                }
                IEnumerable<MoneyModel> hopperBalances = _cp60000CoinRecycler.GetHoppersMoneyModels();
                MoneyModel updatedNominal = hopperBalances.FirstOrDefault(h => h.Value == diff && h.Count > _hoppersBalance.FirstOrDefault(hh => hh.Denomination == h.Denomination)?.Count);
                _hoppersBalance = hopperBalances;
                if (updatedNominal != null)
                {
                    Actions.OnResponse?.Invoke(new CashInResponse() { Value = (double)(updatedNominal.Value / Multiplier), MoneyType = MoneyType.Coin, Denomination = updatedNominal.Denomination, TransactionId = _transactionId });
                }
                else
                {
                    Actions.OnResponse?.Invoke(new CashInResponse() { Value = (double)(diff / Multiplier), MoneyType = MoneyType.Coin, TransactionId = _transactionId });
                }
                _coinAccepted = moneyIn;
                if (_transactionType == TransactionType.Payment)
                    CheckAcceptedAmount();
            }
        }

        private bool EmptyNominal(MoneyModel moneyModel, bool toFloat)
        {
            if (moneyModel.MoneyType == MoneyType.Money)
            {
            }
            else
            {
                var result = _cp60000CoinRecycler.EmptyHopper(moneyModel, toFloat);
                if (result != null)
                    return true;
            }
            return false;
        }

        private bool EmptyPayoutNominal(MoneyModel moneyModel, int floatLevel)
        {
            var payoutNominals = GetPayoutNominals(); 
            var nominal = payoutNominals.FirstOrDefault(p => p.Denomination == moneyModel.Denomination);
            if (nominal != null)
            {
                return EmptyNominal(nominal, floatLevel);
            }
            return false;
        }

        private bool EmptyPayoutNominal(MoneyModel moneyModel, bool toFloat)
        {
            var payoutNominals = GetPayoutNominals();
            var nominal = payoutNominals.FirstOrDefault(p => p.Denomination == moneyModel.Denomination);
            if (nominal != null)
            {
                return EmptyNominal(nominal, toFloat);
            }
            return false;
        }

        /// <summary>
        /// Waits up to about a second for the devices, then combines the BNR cashbox and payout
        /// stock with the coin cashbox and hoppers into one status. CashBoxMaxCount is a fixed 600.
        /// On failure it records an error and returns a faulted task instead of throwing.
        /// </summary>
        public Task<MoneyStatusResponse> GetMoneyStatus()
        {
            try
            {
                WaitDeviceEnabledStatus(true);
                var response = new MoneyStatusResponse()
                {
                    Status = new CashRecyclerStatus()
                    {
                        CashBoxMaxCount = 600,
                        CashBoxStatus = _bnrMainModule.GetCashboxMoneyModels(),
                        PayoutStatus = _bnrMainModule.GetPayoutInfoMoneyModel(_configuration.UseLoader).ToList(),
                    },
                };
                Logger?.LogInformation("[Cpi] Bnr cashBox status : " + String.Join("\n", response.Status.CashBoxStatus.Select(m => String.Join(" " ,m.Denomination, m.Count))));

                if (UseCoinRecycler)
                {
                    Logger?.LogInformation($"[Cpi bnr] Coin money status");

                    var cashbox = _cp60000CoinRecycler.GetCashboxMoneyModels();
                    Logger?.LogInformation("[Cpi bnr] Coin box status " + String.Join("\n", cashbox.Select(c => String.Join(" ", c.Denomination, c.Count))));
                    // Coin models are appended to the BNR lists, so one status lists notes first
                    // and then coins.
                    response.Status.CashBoxStatus.AddRange(cashbox);
                    var payoutInfo = _cp60000CoinRecycler.GetHoppersMoneyModels();
                    response.Status.PayoutStatus.AddRange(payoutInfo);
                }
                Actions.OnStatus?.Invoke(response.Status);
                Actions.OnResponse?.Invoke(new CommandStatusResponse { CommandInfo = "GetMoneyStatus", IsOperationExecuted = true });
                Logger?.LogWarning("[Cpi bnr] Get money status finished.");
                return Task.FromResult(response);
            }
            catch(Exception ex)
            {
                Logger?.LogError("[Cpi bnr] GetMoneyStatus - Error during getting money status.");
                Logger?.LogError(ex, "[Cpi bnr] " + ex.Message);
                _deviceErrors.Add(new DeviceError()
                {
                    CreatedAt = DateTime.Now,
                    Description = "Error during getting money status",
                    DeviceType = DeviceType.CashCyclingModule,
                    ErrorType = ErrorType.Info,
                    Key = "get_money_status_operation_error"
                });
                return Task.FromException<MoneyStatusResponse>(ex);
            }
        }

        /// <summary>
        /// Returns false when some adjacent pair of denominations from CountMinimalNominals is
        /// short in every member. Returns true when no pair is, including when there are no pairs.
        /// </summary>
        public Task<bool> CheckChangePossibility()
        {
            WaitDeviceEnabledStatus(true);
            Logger?.LogTrace("[Cpi Bnr] CheckChangePossibility");
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            // The thread culture is set to invariant before numbers are converted, so the result
            // does not depend on the machine's locale.
            var maxChange = Convert.ToDouble(_configuration.MaxChangeNominal) * Multiplier;
            if (maxChange == 0)
            {
                Logger?.LogTrace("[Cpi bnr] CheckChangePossibility MaxChangeMominal = 0");
            }
            CountMinimalNominals();
            var payoutNominals = GetPayoutNominals();
            if (payoutNominals == null)
                return Task.FromResult(false);

            // For each pair of adjacent denominations, change counts as impossible when the stock
            // of every denomination in the pair is below its required count.
            foreach (var changeNominal in _changeNominations)
            {
                // Example with a limit of 20000 and values 10000, 5000 and 2000: the first pair
                // needs 1 of 10000 and 3 of 5000. Stocks of 0 and 2 are both short, so the method
                // returns false.
                var moneyChangeImpossible = changeNominal.All(n =>
                {
                    // When no payout stock matches a value, payoutBalance is null; the comparison
                    // is then false, so that denomination does not count as short.
                    var payoutBalance = payoutNominals.FirstOrDefault(p => p.Value == n.Value)?.Count;
                    var requiredAmount = n.Count;
                    return payoutBalance < requiredAmount;
                });

                if (moneyChangeImpossible)
                {
                    return Task.FromResult(false);
                }
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Returns the merged note and coin stock, each entry carrying Value in minor units and
        /// Count.
        /// </summary>
        private List<MoneyModel> GetPayoutNominals()
        {
            Logger?.LogTrace("[Cpi bnr] GetPayoutNominals");
            return GetPayoutInfo()?.PayoutInfo;
        }

        /// <summary>
        /// Note entries get a text denomination of Value divided by Multiplier plus the currency,
        /// so 5000 with multiplier 100 reads "50" followed by the currency, and MaxCount is a fixed
        /// 60. Coin entries with an empty identifier are dropped, and the rest take their
        /// denomination and value from the identifier.
        /// </summary>
        private PayoutInfoResponse GetPayoutInfo()
        {
            var bnrResult = _bnrMainModule.GetPayoutInfo();
            var response = new PayoutInfoResponse();
            var bnrPayoutInfo = bnrResult.Select(m => new MoneyModel
            {
                Count = m.Count,
                Denomination = string.Join(" ", m.Value / Multiplier, m.Currency),
                MaxCount = 60,
                Value = m.Value
            });
            response.PayoutInfo.AddRange(bnrPayoutInfo);
            if (UseCoinRecycler)
            {
                var coinResult = _cp60000CoinRecycler.GetPayoutInfo();
                Logger?.LogWarning("[Cp6000 coin recycler] Payout info " + string.Join("\n", coinResult.Select(p => string.Join(" ", p.CoinIdentifier, p.Count))));
                coinResult = coinResult.Where(c => !string.IsNullOrEmpty(c.CoinIdentifier)).ToList();
                var hopperPayoutInfo = coinResult.Select(
                    m => new MoneyModel
                    {
                        Count = m.Count,
                        Denomination = GetCoinDenomination(m.CoinIdentifier),
                        Value = GetCoinValue(m.CoinIdentifier)
                    });
                response.PayoutInfo.AddRange(hopperPayoutInfo);
            }
            return response;
        }

        public void CountMinimalNominals()
        {
            // The result is computed once and cached, so a later change to the configured maximum
            // change has no effect.
            if (_changeNominations != null) return;
            Logger?.LogTrace("[GLORY SOAP CLIENT] CountMinimalNominals");
            var nominals = GetPayoutNominals();
            if (nominals == null)
                return;

            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            // MaxChangeNominal is in major units and becomes minor units here: 200 with multiplier
            // 100 gives 20000.
            var maxChangeAmount = (decimal)(_configuration.MaxChangeNominal * Multiplier);
            // Sorted from the largest value down, each set pairs one denomination with the next
            // smaller one, and the last set has a single entry. With a limit of 20000 and values
            // 10000, 5000 and 2000, the sets are {1, 3}, {1, 4} and {2}.
            var sortedNominals = nominals.OrderByDescending(k => k.Value).ToList();
            var nominations = new List<List<MoneyModel>>();
            for (int k = 0; k < sortedNominals.Count; k++)
            {
                var nominalsSet = new List<MoneyModel>();
                var nominalOne = sortedNominals[k];
            
                // The count is one less than the number of coins or notes needed to reach the
                // limit. With a limit of 20000 and a value of 5000, this gives 3. After each step
                // the limit becomes the current value, so the next set is sized against it.
                var count = (int)Math.Ceiling(maxChangeAmount / nominalOne.Value) -1;
                nominalsSet.Add(new MoneyModel()
                {
                    Count = count,
                    Denomination = nominalOne.Denomination,
                    MoneyType = nominalOne.MoneyType,
                    Value = nominalOne.Value
                });
                if (k + 1 < sortedNominals.Count)
                {
                    var nominalTwo = sortedNominals[k + 1];
                    var countTwo = (int)Math.Ceiling(maxChangeAmount / nominalTwo.Value) -1;
                    nominalsSet.Add(new MoneyModel()
                    {
                        Count = countTwo,
                        Denomination = nominalTwo.Denomination,
                        MoneyType = nominalTwo.MoneyType,
                        Value = nominalTwo.Value
                    });
                }
                maxChangeAmount = nominalOne.Value;
                nominations.Add(nominalsSet);
            }
            _changeNominations = nominations;
        }

        /// <summary>
        /// Converts minor units to major units for logging: 2300 with multiplier 100 gives 23.
        /// </summary>
        private decimal GetNormalizedAmount(decimal acceptedAmount)
        {
            return acceptedAmount / _configuration.Multiplier;
        }

        /// <summary>
        /// Closes the BNR and drops both device references, so Init must run again before any other
        /// operation. It always returns true.
        /// </summary>
        public Task<bool> Close()
        {
            Logger?.LogInformation("[Cpi] Closing devices.");
            Logger?.LogInformation("[Cpi] Closing devices.");
            CloseBnrDevice();
            _bnrMainModule = null;
            if (UseCoinRecycler)
            {
                Logger?.LogInformation("[Cpi] Disposing coin acceptor.");
                _cp60000CoinRecycler?.DisposeCoinAcceptor();
                _cp60000CoinRecycler = null;
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// A BnrApiException on close is logged and treated as closed; any other exception reaches
        /// Close's caller.
        /// </summary>
        private bool CloseBnrDevice()
        {
            try
            {
                _bnrMainModule.Close();
                return true;
            }
            catch (BnrApiException e)
            {
                Logger?.LogError(e, "[Cpi] Error during bnr device closing: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// The payment sources are disposed and set to null, so later ?.Cancel calls do nothing.
        /// The static dispense flag is cleared as well.
        /// </summary>
        private void DisposeTokens()
        {
            _paymentCancellationTokenSource?.Dispose();
            _paymentCancellationTokenSource = null;
            _paymentFinishTokenSource?.Dispose();
            _paymentFinishTokenSource = null;
            _isDispenseInProgress = default(bool);
        }
        /// <summary>
        /// Polls every 50 ms. Because of the limits in GetDevicesTransactionStatus, this returns
        /// after at most 17 polls, about 800 ms of delays.
        /// </summary>
        private void WaitDevicesPaymentFinish()
        {
            Logger?.LogInformation("[Cpi bnr] Waiting devices transaction finish");
            while (!GetDevicesTransactionStatus())
            {
                Task.Delay(50).Wait();
            }
        }

        /// <summary>
        /// With the default token CanBeCanceled is false and the first loop is skipped, so only the
        /// device idle wait runs.
        /// </summary>
        private void WaitMoneyUploadingFinish()
        {
            Logger?.LogInformation("[Cpi bnr] Waiting money uploading finish");
            while (_moneyUploadingCancellationToken.CanBeCanceled && !_moneyUploadingCancellationToken.IsCancellationRequested)
            {
                Task.Delay(50).Wait();
            }
            WaitDevicesPaymentFinish();
        }

        /// <summary>
        /// Returns true when both devices are idle or when a poll limit is reached. Each false
        /// result increments the counter, and each true result resets it. Example: if the coin
        /// recycler stays busy while the BNR is idle, the call with counter 16 returns true.
        /// </summary>
        private bool GetDevicesTransactionStatus()
        {
            Logger?.LogInformation("[CPI_BNR] GetDevicesTransactionStatus Started");
            var result = true;
            if (_cp60000CoinRecycler != null)
                result = result && _cp60000CoinRecycler.TransactionStatus == DeviceTransactionStatus.Idle;

            // The wait cannot hang forever. After more than 10 polls the BNR status is reset if it
            // is not idle, and after more than 15 polls the wait ends whatever the status.
            if (_transactionStatusPollCount > 10 && _bnrMainModule.TransactionStatus != DeviceTransactionStatus.Idle)
            {
                Logger?.LogInformation("[CPI_BNR] ResetTransactionStatus started");

                _bnrMainModule.ResetTransactionStatus();
                Logger?.LogInformation("[CPI_BNR] ResetTransactionStatus finished");

                Logger?.LogInformation("[CPI_BNR] ResetDevice started");
                Logger?.LogInformation("[CPI_BNR] ResetDevice finished");
                _transactionStatusPollCount = 0;
                return true;
            }
            if (result && _bnrMainModule.TransactionStatus == DeviceTransactionStatus.Idle || _transactionStatusPollCount > 15)
            {
                _bnrMainModule.ResetTransactionStatus();
                _transactionStatusPollCount = 0;
                return true;
            }

            Logger?.LogInformation($"[CPI_BNR] Counter: {_transactionStatusPollCount}");
            _transactionStatusPollCount++;
            return false;
        }

        /// <summary>
        /// The text returned here is what ProceedPay searches for its status markers. The coin part
        /// is added only with a coin recycler, joined by a newline.
        /// </summary>
        public Task<string> GetInfo()
        {
            var result = _bnrMainModule?.GetDeviceInfo() ?? string.Empty;

            if (UseCoinRecycler)
                result = string.Join("\n", result, _cp60000CoinRecycler?.GetDeviceInfo() ?? string.Empty);

            return Task.FromResult(result);
        }

        /// <summary>
        /// Resets the BNR and restarts the coin recycler. It does not change the transaction type
        /// or any of the session totals.
        /// </summary>
        public Task ResetDevice()
        {
            _bnrMainModule.ResetDevice();
            if (UseCoinRecycler)
                _cp60000CoinRecycler.RestartDevice();
            return Task.CompletedTask;
        }


        /// <summary>
        /// Only the BNR is re-initialized; the coin recycler is not touched here.
        /// </summary>
        private bool MakeDevicesOperational()
        {
            return _bnrMainModule.Init();
        }


        private string GetCoinDenomination(string coinIdentifier)
        {
            // Characters 3 to 5 of the coin identifier are read as the value in minor units, and
            // the first two characters as the currency, which gives "0.5 UA" for "UA050".
            var valueString = new string(coinIdentifier.Skip(2).Take(3).ToArray());
            var value = (decimal)int.Parse(valueString);
            return string.Join(" ", (value / Multiplier), new string(coinIdentifier.Take(2).ToArray()));
        }

        /// <summary>
        /// Returns the value in minor units read from characters 3 to 5, so "UA050" gives 50. Text
        /// that is not a number there makes decimal.Parse throw FormatException.
        /// </summary>
        private decimal GetCoinValue(string coinIdentifier)
        {
            var valueString = new string(coinIdentifier.Skip(2).Take(3).ToArray());
            return decimal.Parse(valueString, System.Globalization.NumberStyles.AllowDecimalPoint);
        }

        private string AmountToDenomination(decimal amount, string currency = null)
        {
            return string.Join("", amount, currency??CurrencyCode);
        }

        /// <summary>
        /// Coin accept handlers are removed by setting the delegate to null, which drops every
        /// subscriber, including handlers added elsewhere.
        /// </summary>
        private void ClearCashInCallbacks()
        {
            // Removing a handler that is not attached does nothing, so both handlers can be
            // removed whichever mode was active.
            _bnrMainModule.OnAmountAccept -= OnAmountAccepted;
            _bnrMainModule.OnAmountAccept -= OnMoneyUploadingAmountAccept;
            if (_cp60000CoinRecycler != null)
            {
                _cp60000CoinRecycler.OnCoinAccept = null;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy. TestDevice and Init replace the field, so a result
        /// taken earlier keeps the old list.
        /// </summary>
        public Task<IEnumerable<DeviceError>> GetDeviceErrors() => Task.FromResult((IEnumerable<DeviceError>)_deviceErrors);

        /// <summary>
        /// Dispatches on the denomination text, checked in order: "CashBox" empties a cashbox,
        /// "Loader" records a deferred loader update, and other coin entries update a hopper. A
        /// note entry matching none of these only gets the status response.
        /// </summary>
        public void ResetCashBoxContent(MoneyModel moneyModel)
        {
            Logger?.LogWarning("[Cpi] Updating cash box content for " + moneyModel.Denomination);
            Logger?.LogWarning("[Cpi] Updating cash box model: " + JsonConvert.SerializeObject(moneyModel, Formatting.Indented));
            if (moneyModel.Denomination.Contains("CashBox"))
            {
                Logger?.LogWarning("[Cpi] Updating type CashBox");
                ResetDeviceCashBoxContent(moneyModel);
            }
            else if (moneyModel.Denomination.Contains("Loader"))
            {
                Logger?.LogWarning("[Cpi] Updating type Loader");
                _isLoaderContentUpdated = true;
                _loaderContentValue = moneyModel.Count;            
            }
            else if (moneyModel.MoneyType == MoneyType.Coin)
            {
                Logger?.LogWarning("[Cpi] Updating type Coin");
                UpdateHopperValue(moneyModel);
            }
            SendCommandStatusResponse("ResetCashBoxContent", true);
        }

        /// <summary>
        /// The amount is Count times Value divided by Multiplier: 20 coins of 50 with multiplier
        /// 100 give 10.
        /// </summary>
        private void SendPayoutResponse(MoneyModel moneyModel)
        {
            var response = new PayoutResponse()
            {
                IsComplete = true,
                PayoutAmount = moneyModel.Count * moneyModel.Value / Multiplier,
                PayoutType = PayoutType.Common,
                TransactionId = _transactionId
            };
            Logger?.LogInformation("[Cpi] Sending payout response : " + JsonConvert.SerializeObject(response));
            Actions?.OnResponse?.Invoke(response);
        }

        /// <summary>
        /// Unlike SendPayoutResponse, this divides by a fixed 100: 20 coins of 50 give 10.
        /// </summary>
        private void SendCashInResponse(MoneyModel moneyModel)
        {
            var response = new CashInResponse()
            {
                Denomination = moneyModel.Denomination,
                MoneyType = moneyModel.MoneyType,
                TransactionId = _transactionId,
                Value = ((double)moneyModel.Value * moneyModel.Count) / 100
            };
            Logger?.LogInformation("[Cpi] Sending cash in response : " + JsonConvert.SerializeObject(response));
            Actions?.OnResponse?.Invoke(response);
        }

        private void SendCommandStatusResponse(string commandInfo, bool isOperationExecuted, Exception exception = null)
        {
            Actions.OnResponse?.Invoke(new CommandStatusResponse { CommandInfo = commandInfo, IsOperationExecuted = isOperationExecuted, Exception = exception });
        }

        /// <summary>
        /// The copy is made so that the entry stored in the collection or upload model does not
        /// share the caller's object.
        /// </summary>
        private void UpdateHopperValue(MoneyModel moneyModel)
        {
            Logger?.LogWarning("[Cpi] UpdateHopperValue start");
            var updatedModel = new MoneyModel
            {
                Count = moneyModel.Count,
                MoneyType = moneyModel.MoneyType,
                Denomination = moneyModel.Denomination,
                MaxCount = moneyModel.MaxCount,
                Value = moneyModel.Value
            };
            Logger?.LogWarning("[Cpi] UpdateHopperValue new model: "+JsonConvert.SerializeObject(moneyModel, Formatting.Indented));
            Logger?.LogInformation($"[Cpi] Transaction type: {_transactionType}");
            // When no collection or upload is running, a count of zero empties the hopper, and any
            // other count sets the hopper content.
            if (_transactionType != TransactionType.MoneyCollecting && _transactionType != TransactionType.MoneyUploading)
            {
              Logger?.LogInformation("[Cpi] Some fix");
              if (moneyModel.Count == 0)
              CoinCollectionRequest(moneyModel, updatedModel);
              else CoinUploadingRequest(moneyModel, updatedModel);
            }
            else
            {            
              switch (_transactionType)
              {
                  case TransactionType.MoneyCollecting:
                      CoinCollectionRequest(moneyModel, updatedModel);
                      break;

                  case TransactionType.MoneyUploading:
                      CoinUploadingRequest(moneyModel, updatedModel);
                      break;
              }
            }
        }

        /// <summary>
        /// Zeroes the hopper and records the caller's model in the collection lists. The
        /// null-conditional chain skips the recording when no collection model exists, but the
        /// payout response is still sent.
        /// </summary>
        private void CoinCollectionRequest(MoneyModel moneyModel, MoneyModel updatedModel)
        {
            Logger?.LogWarning("[Cpi] Resetting hopper count to zero  " + moneyModel.Denomination);
            _cp60000CoinRecycler.ResetHopperValue(moneyModel);
            Logger?.LogWarning($"[Cpi] Updating money collection model with data :  {updatedModel.Denomination}, count - {updatedModel.Count}");
            _moneyCollectingResponse?.BanknotesInCashbox?.Banknotes?.Add(updatedModel);
            _moneyCollectingResponse?.PayoutEmptyingResult?.NotesCounts?.Add(updatedModel);

            SendPayoutResponse(moneyModel);
        }

        /// <summary>
        /// Sets the hopper content and records the model as inserted money, which needs
        /// _moneyUploadingResponse to exist, then reports it as cash in.
        /// </summary>
        private void CoinUploadingRequest(MoneyModel moneyModel, MoneyModel updatedModel)
        {
            Logger?.LogWarning("[Cpi] Updating hopper content " + moneyModel.Denomination);
            _cp60000CoinRecycler.UpdateHopperValue(moneyModel);
            Logger?.LogWarning($"[Cpi] Updating money uploading model with data :  {updatedModel.Denomination}, count - {updatedModel.Count}");
            _moneyUploadingResponse.InsertedMoney.Add(updatedModel);
            SendCashInResponse(moneyModel);
        }

        /// <summary>
        /// Every loader update in this class goes through this call, with the value cast to uint by
        /// the callers.
        /// </summary>
        private void ResetLoadedContent(uint value)
        {
            _bnrMainModule.SetLoaderCuContent(value, "LO1");
        }

        /// <summary>
        /// Note cashboxes are reset by the BNR, which returns what was emptied. For coins, the
        /// cashbox models are read before the value is set to zero. Each emptied entry is added to
        /// the collection model and reported as a payout.
        /// </summary>
        private void ResetDeviceCashBoxContent(MoneyModel moneyModel)
        {
            IEnumerable<MoneyModel> emptiedAmount = null;
            switch (moneyModel.MoneyType)
            {
                case MoneyType.Money:
                    emptiedAmount = _bnrMainModule.ResetCashboxContent(false);
                    break;

                case MoneyType.Coin:
                    emptiedAmount = _cp60000CoinRecycler.GetCashboxMoneyModels();
                    _cp60000CoinRecycler.ModifyCashboxValue(0);
                    break;
            }

            if (emptiedAmount != null)
            {
                _moneyCollectingResponse.BanknotesInCashbox.Banknotes.AddRange(emptiedAmount);
                foreach (var model in emptiedAmount)
                {
                    SendPayoutResponse(model);
                }
            }
        }

        /// <summary>
        /// Applies a pending loader update, sends the collection model and a status response, and
        /// sets the type to None. It returns the same shared model object it sent.
        /// </summary>
        public Task<MoneyCollectingResponse> FinishMoneyCollection()
        {
            Logger?.LogWarning("[Cpi bnr] Money collection process finishing");
            if (_isLoaderContentUpdated)
            {
                Logger?.LogWarning($"[Cpi bnr] Resetting loader content to {_loaderContentValue}");
                var loaderContentBeforeReset = _bnrMainModule.RequestLoaderContent();
                ResetLoadedContent((uint)_loaderContentValue);
                // The collected loader count is the content before the reset minus the new value:
                // 40 before and 10 requested record 30 items of value 5000.
                _moneyCollectingResponse.BanknotesInCashbox.Banknotes.Add(new MoneyModel()
                {
                    Count = (loaderContentBeforeReset - _loaderContentValue),
                    Denomination = "Loader",
                    MaxCount = 100,
                    MoneyType = MoneyType.Money,
                    Value = 5000
                });
                _loaderContentValue = 0;
                _isLoaderContentUpdated = false;
                Logger?.LogWarning("[Cpi bnr] Loader value updated");
            }
            Actions.OnResponse?.Invoke(_moneyCollectingResponse);
            Logger?.LogWarning("[Cpi] Money collection response : "+JsonConvert.SerializeObject(_moneyCollectingResponse));
            Logger?.LogInformation("[FinishMoneyCollection] TransactionType.None");
            _transactionType = TransactionType.None;
            Logger?.LogWarning("[Cpi bnr] Money collection process finished");
            Actions.OnResponse?.Invoke(new CommandStatusResponse { CommandInfo = "FinishMoneyCollection", IsOperationExecuted = true});
            return Task.FromResult(_moneyCollectingResponse);
        }

        public bool IsReady { get => _isReady; }
        public string Id { get; }
        /// <summary>
        /// Read from the configuration on every access, and used throughout to convert between
        /// minor units and the major units sent to the host.
        /// </summary>
        public int Multiplier => _configuration.Multiplier;
        public string CurrencyCode  => _configuration.CurrencyCode;
        public Actions Actions { get; set; }

        public bool UseCoinRecycler => _configuration.UseCoinRecycler;

        public List<DeviceError> DeviceErrors => _deviceErrors;

        /// <summary>
        /// The devices count as available only when no transaction type is set and every device in
        /// use is idle.
        /// </summary>
        private bool IsDeviceAvailable => (UseCoinRecycler && _cp60000CoinRecycler?.TransactionStatus == DeviceTransactionStatus.Idle || !UseCoinRecycler)
                       && ((_bnrMainModule?.TransactionStatus == DeviceTransactionStatus.Idle && _transactionType == TransactionType.None));


        /// <summary>
        /// ProceedPay, Payout, StartMoneyCollection and MoneyUploading use the longer wait, while
        /// GetMoneyStatus and CheckChangePossibility pass true for the shorter one.
        /// </summary>
        private void WaitDeviceEnabledStatus(bool waitAvailabilityStatus = false)
        {
            var counter = 0;
            while (!IsDeviceAvailable)
            {
                Logger?.LogInformation($"BNR [WaitDeviceEnabledStatus] counter: {counter}{Environment.NewLine}" +
                    $"IsDeviceAvailable: {IsDeviceAvailable}{Environment.NewLine}" +
                    $"UseCoinRecycler: {UseCoinRecycler}{Environment.NewLine}" +
                    $"_cp60000CoinRecycler?.TransactionStatus: {_cp60000CoinRecycler?.TransactionStatus}{Environment.NewLine}" +
                    $"_bnrMainModule?.TransactionStatus: {_bnrMainModule?.TransactionStatus}{Environment.NewLine}" +
                    $"_transactionType: {_transactionType}{Environment.NewLine}");
                counter++;
                // The wait stops after about 1 second in availability mode or 2 seconds otherwise,
                // and it then forces the transaction type to None and continues even if the
                // devices are still busy.
                if (counter > (waitAvailabilityStatus ? 4 : 10))
                {
                    Logger?.LogInformation("[WaitDeviceEnabledStatus] TransactionType.None");
                    _transactionType = TransactionType.None;
                    break;
                }
                Task.Delay(200).Wait();
            }
        }

        /// <summary>
        /// Sends amount straight to the BNR with a default token, so the dispense cannot be
        /// cancelled. No coins are paid and nothing is reported to the host.
        /// </summary>
        public void Denominate(int amount)
        {
            _bnrMainModule.DispenseAmount(amount, default);
        }
    }
}
