/*
 * Drives a banknote recycler through a BNRBase wrapper: it opens and recovers the device, runs
 * note-accepting sessions, dispenses, empties units, reads cash-unit contents and turns device
 * faults into DeviceError events. Device commands return an identification id and finish later.
 * Each completion arrives through OnOperationCompletedEvent into _finishedOperations, and the
 * WaitOperationComplete and WaitCashInComplete helpers poll that list, copy the matching
 * completion into a registered BNROperation, and prune it together with older entries. Init opens
 * the device and clears leftover bezel cash, a reject in progress or an open cash-in. An
 * acceptance session runs CashInStart, then one CashIn per note, each accepted note reported
 * through OnAmountAccept, until a token, ForceStopCashReceiving or an escrow or cashbox state ends
 * it; CashInEndOperation is the separate call that closes the cash-in.
 */
using Microsoft.Extensions.Logging;
using Mei.Bnr.CashUnit;
using Mei.Bnr.Module;
using Mei.Bnr;
using Mint.Hardware.CashRecycler.CpiBNR.BNRMainModule.Models;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Exceptions;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Mint.Hardware.CashRecycler.Entities.Models;
using Mint.Hardware.CashRecycler.Entities.Models.Responses;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Status = Mei.Bnr.Status;
using Module = Mei.Bnr.Module;
using Mint.Hardware.CashRecycler.Entities.Interfaces;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Enums;
using TransactionType = Mei.Bnr.TransactionType;

namespace Mint.Hardware.CashRecycler.CpiBNR.BNRMainModule
{
	using Entities = Mint.Hardware.CashRecycler.Entities;

	/// <summary>
	/// Holds three operation lists: _registeredOperations gets an entry for each wait started,
	/// _finishedOperations holds every completion the device reports, and _operationBuffer holds
	/// completions that no wait registered. The static members (_cashInLocker,
	/// _bnrFinishedOperationsLocker, _operationMutexObj, ForceStopCashReceiving) are shared by
	/// every instance in the process.
	/// </summary>
	public class BNRMainModule : IBNRMainModule
	{
		private BNRBase _bnrBase;

		private static BnrXfsErrorCode OCresult;
		private static AutoResetEvent ev = new AutoResetEvent(false);
		private static XfsCashOrder _cashOrder;
		/// <summary>
		/// Static and public, so any caller can set it to stop the acceptance loop of whichever
		/// instance is running. Accept and WaitCashInComplete both poll it.
		/// </summary>
		public static bool ForceStopCashReceiving = false;

		private ChangeAlgorithm _dispenseAlgorithm;

		private string _currencyCode;

		private string _deviceSerialNr;
		/// <summary>
		/// Divisor between device amounts and display amounts. A note amount of 20000 is shown as
		/// 200 in the Denomination strings built by ProcessCashInOperation, GetCashboxMoneyModels
		/// and GetPayoutInfoMoneyModel, and in TransactionRollback's payout. Integer division drops
		/// any remainder.
		/// </summary>
		private int _multiplier = 100;
		/// <summary>
		/// Timeouts in milliseconds. Short commands and status waits get 10000. Cash-in, dispense,
		/// present, rollback and single-recycler empties get 60000, and a reset also gets 60000.
		/// _bnrEmptyTimeoutMS is 60000000 ms, about 16.7 hours, and Empty allows it for each unit.
		/// </summary>
		private int _bnrDefaultOperationTimeOutInMS = 10000;
		private int _bnrDefaultCashInOperationTimeOutInMS = 60000;
		private int _bnrResetTimeOutInMS = 60000;
		private int _bnrEventTimeoutMS = 60000;
		private int _bnrEmptyTimeoutMS = 60000000;

		private BNROperation _currentStatus;

		/// <summary>
		/// Static, so CashInStart and CashInEndOperation are serialized across every instance, not
		/// just within this one.
		/// </summary>
		private static readonly object _cashInLocker = new object();
		/// <summary>
		/// Static lock around every read and write of _finishedOperations, which
		/// OnOperationCompletedEvent fills while the waiting methods poll and prune it.
		/// </summary>
		private static readonly object _bnrFinishedOperationsLocker = new object();
		/// <summary>
		/// Running total of accepted note amounts in device units. Accept sets it to 0 when it
		/// starts, and ProcessCashInOperation adds to it for each accepted note.
		/// </summary>
		private int _insertedAmount = 0;
		private int _overdue = 0;
		/// <summary>
		/// Entries are searched by IdentificationId and are only ever appended here. Only
		/// _finishedOperations, of the three lists, is guarded by a lock.
		/// </summary>
		private List<BNROperation> _registeredOperations = new List<BNROperation>();
		/// <summary>
		/// Appended to by OnOperationCompletedEvent for completions with no registered wait; the
		/// timeout-only WaitOperationComplete compares its length before and after a pause.
		/// </summary>
		private List<BNROperation> _operationBuffer = new List<BNROperation>();
		private List<BNROperation> _finishedOperations = new List<BNROperation>();
		/// <summary>
		/// Static Mutex shared by every instance. Callers bracket a device sequence with
		/// WaitOneOperationMutex and ReleaseOperationMutex. A Mutex belongs to the thread that
		/// acquired it, so the release must come from that same thread.
		/// </summary>
		private static Mutex _operationMutexObj = new Mutex();
		private ILogger _logger;
		/// <summary>
		/// Ready between sessions. Accept and MoneyUploading set it to InProgress for the length of
		/// an acceptance session.
		/// </summary>
		private DeviceTransactionStatus _transactionStatus = DeviceTransactionStatus.Ready;
		/// <summary>
		/// Set by CheckEscrowFull once a full or failed escrow has been closed and the cash-in
		/// reopened; cleared when Accept starts.
		/// </summary>
		private bool _escrowEmptied = false;
		public object ProjectName { get; set; } = "Bnr main module";

		/// <summary>
		/// Backing delegate for OnAmountAccept. ProcessCashInOperation invokes it directly, so
		/// handlers added under either name are called.
		/// </summary>
		public event Action<Entities.Models.MoneyModel> _onAmountAccept;
	    public event Action<Entities.Models.MoneyModel> OnAmountAccept
		{
			// Each subscribe and unsubscribe writes the caller's stack frame, method name and
			// target type to the console before changing the delegate.
			add {
				Console.WriteLine($"[OnAmountAccept] Subscribed {new StackTrace(1, true).GetFrame(0)} " + "[" + value?.Method?.Name + "][" + value?.Target?.GetType()?.Name + "]" + $"[{value}]");
				_onAmountAccept += value;
			}
			remove {
				Console.WriteLine($"[OnAmountAccept] Unsubscribed {new StackTrace(1, true).GetFrame(0)} " + "[" + value?.Method?.Name + "][" + value?.Target?.GetType()?.Name + "]" + $"[{value}]");
				_onAmountAccept -= value;
			}
		}

		public bool IsEscrowEmptied => _escrowEmptied;

		public Action<string> OnDeviceStatusChanged { get; set; }
		public Action<DeviceError> OnIncorrectState { get; set; }
		public Action<DeviceError> OnDeviceError { get; set; }
		public Action OnBeginProcessingEnteredMoney { get; set; }
		public bool IsCashInStarted { get; set; }
		public ILogger Logger
		{
			get
			{
				return _logger;
			}
			set
			{
				// Also forwarded to _bnrBase, so a logger assigned after construction reaches the
				// device wrapper too.
				if (_bnrBase != null) _bnrBase.logger = value;
				_logger = value;
			}
		}
		public int InsertedAmount => _insertedAmount;
		public int Overdue => _overdue;

		public Action<DeviceError> OnError { get; set; }
		public Action<DeviceError> OnDeviceWarning { get; set; }

		/// <summary>
		/// The handlers for _bnrBase read OnDeviceError and OnDeviceWarning when _bnrBase raises
		/// them, so handlers assigned after construction receive its errors and warnings.
		/// </summary>
		public BNRMainModule(BNRMainModuleDispeseAlgorythm? dispenseAlgorithm, string deviceSerialNr = null, string currencyCode = "UAH")
		{
			Logger?.LogInformation("[Bnr main module] Constructor");
			lock (_bnrFinishedOperationsLocker)
			{
				// _finishedOperations starts empty. The lock is the same one that guards every
				// other access to the list.
				_finishedOperations = new List<BNROperation>();
			}
			// The wrapper is created here but not opened; Init opens it.
			_bnrBase = new BNRBase(dispenseAlgorithm, deviceSerialNr, currencyCode);

			if (Logger != null)
				_bnrBase.logger = Logger;

			_bnrBase.OnError += e => OnDeviceError?.Invoke(e);
			_bnrBase.OnIncorrectState += e => OnDeviceWarning?.Invoke(e);
			// Every completion the wrapper reports goes through OnOperationCompletedEvent into
			// _finishedOperations, where the WaitOperationComplete overloads find it.
			_bnrBase.OnOperationCompletedEvent += OnOperationCompletedEvent;
		}

		/// <summary>
		/// Runs for each completion the wrapper reports. The add is locked because the waiting
		/// methods remove entries from the same list. The registration check scans a snapshot array
		/// of _registeredOperations.
		/// </summary>
		private void OnOperationCompletedEvent(BNROperation operation)
		{
			lock (_bnrFinishedOperationsLocker)
			{
				_finishedOperations.Add(operation);
			}
			// A completion nobody registered for also goes to _operationBuffer, which the
			// timeout-only WaitOperationComplete compares against.
			if (_registeredOperations.ToArray().All(o => o.IdentificationId != operation.IdentificationId))
				_operationBuffer.Add(operation);
		}

		/// <summary>
		/// Only BnrUsbException is caught: it is logged, reported as a Critical error and turned
		/// into false. Any other exception from the wrapper reaches the caller.
		/// </summary>
		public bool Close()
		{
			LogInformation($"[bnr main module] Close function.", nameof(Close));
			try
			{
				LogInformation($"[bnr main module] Close - bnr close start.");
				_bnrBase.Close();
				Logger?.LogInformation("[bnr main module] Close - bnr close finished.");
				return true;
			}
			catch (BnrUsbException e)
			{
				Logger?.LogInformation(e,$"[bnr main module] Close - error during closing device. {e.Message}");
				OnDeviceError?.Invoke(new DeviceError
				{
					CreatedAt = DateTime.Now,
					Description = $"Error during bnr device closing. {e.Message}",
					DeviceType = Entities.Enums.DeviceType.CashReceiver,
					ErrorType = ErrorType.Critical,
					Key = "bnr_closing_error",
				});
				return false;
			}
		}

		public string GetDeviceInfo()
		{
			Logger?.LogInformation("[Bnr main module] Get device info.");
			return _bnrBase.GetDeviceInfo();
		}

		public DeviceStatus? GetStatus()
		{
			return _bnrBase.GetStatus();
		}

		/// <summary>
		/// Returns false when Open reports no connection or when the status checks fail. A
		/// BnrUsbException or BnrApiException is reported through OnError and rethrown as
		/// DeviceInitializationException, with the original as the inner exception.
		/// ConnectionRecovery and TryRecoverDevice therefore see either false or an exception.
		/// </summary>
		public bool Init()
		{
			Logger?.LogInformation("[Bnr main module] Init.");
			try
			{
				// A false result ends Init at once, before any status check or clean-up of the
				// finished list.
				bool connectionStatus = _bnrBase.Open();
				if (!connectionStatus) return false;
				Logger?.LogInformation("[Bnr main module] Checking device status.");
				bool status = CheckDeviceStatus();
				Logger?.LogInformation("[Bnr main module] Init - Device .");
				lock (_bnrFinishedOperationsLocker)
				{
					// Completions collected while clearing the bezel or closing an old cash-in are
					// dropped here, so the next wait starts from an empty list.
					_finishedOperations = new List<BNROperation>();
				}
				return status;
			}
			catch (BnrUsbException e)
			{
				Logger?.LogError("[bnr main module] Init - BnrUsbException during initialization.");
				Logger?.LogError(e, e.Message);
				OnError?.Invoke(new DeviceError
				{
					CreatedAt = DateTime.Now,
					Description = $"Bnr device initialization error. Bnr usb exception. {e.Message}",
					DeviceType = Entities.Enums.DeviceType.CashReceiver,
					ErrorType = ErrorType.Device,
					Key = "bnr_usb_exception",
				});
				throw new DeviceInitializationException("Bnr device initialization error. Bnr usb exception.", e);
			}
			catch (BnrApiException e)
			{
				OnError?.Invoke(new DeviceError
				{
					CreatedAt = DateTime.Now,
					Description = $"Bnr device initialization error. Bnr api exception. {e.Message}",
					DeviceType = Entities.Enums.DeviceType.CashReceiver,
					ErrorType = ErrorType.Device,
					Key = "bnr_api_exception",
				});
				throw new DeviceInitializationException("Bnr device initialization error. Bnr api exception", e);
			}
		}

		/// <summary>
		/// A status other than UsbReady, including a null status, triggers ErrorState for
		/// reporting, but its result is not used. OnlineDeviceInitialization runs either way, and
		/// its result is what Init returns.
		/// </summary>
		private bool CheckDeviceStatus()
		{
			var deviceStatus = GetDeviceStatus();
			if (deviceStatus != DeviceStatus.UsbReady)
			{
				Logger?.LogError($"[Bnr main module] Wrong device status ({Enum.GetName(typeof(DeviceStatus), deviceStatus.GetValueOrDefault())}).");
				ErrorState();
			}
			return OnlineDeviceInitialization();
		}

		/// <summary>
		/// Brings a device with leftover activity back to idle. With cash at the bezel, it waits up
		/// to 10 s for the running transaction or for the bezel to clear, then retracts if notes
		/// remain and returns whether the retract finished Ok; if the bezel cleared, it goes on to
		/// the cash-in check. A Rejecting transaction is finished with Reject. Anything else goes
		/// straight to CheckCashInTransaction.
		/// </summary>
		private bool OnlineDeviceInitialization()
		{
			TransactionStatus transactionStatus = _bnrBase.TransactionStatus;
			if (transactionStatus.CashAtBezel)
			{
				Logger?.LogWarning("[Bnr main module] Cash in bezel.");
				if (transactionStatus.CurrentTransaction != TransactionType.None)
				{
					Logger?.LogWarning("[Bnr main module] Waiting current transaction finish.");
					WaitOperationComplete(_bnrDefaultOperationTimeOutInMS);
				}
				else
				{
					Logger?.LogWarning("[Bnr main module] Checking bezel status.");
					BezelStatusCheckWithTimeout(_bnrDefaultOperationTimeOutInMS);
				}
				// The status is read again because either wait above can end with the notes taken
				// or still there, and neither wait's own result is used.
				if (_bnrBase.TransactionStatus.CashAtBezel)
				{
					Logger?.LogWarning("[Bnr main module] Retracting cash.");
					var result = _bnrBase.Retract();
					// Ok only if the device reported the retract within 10 s. A wait that runs out
					// returns the operation without a device result.
					var operation = WaitOperationComplete(result, _bnrDefaultOperationTimeOutInMS);
					return operation.Result == BnrXfsErrorCode.Ok;
				}
				else
					return CheckCashInTransaction();
			}
			else if (transactionStatus.CurrentTransaction == TransactionType.Rejecting)
			{
				int result = _bnrBase.Reject();
				var operation = WaitOperationComplete(result, _bnrDefaultOperationTimeOutInMS);
				return operation.Result == BnrXfsErrorCode.Ok;
			}
			else
				return CheckCashInTransaction();
		}

		/// <summary>
		/// A cash-in left open by a previous run would block new commands. It is cancelled, and
		/// then CashInEndOperation closes it; IsCashInStarted is set first, since a fresh instance
		/// has not set it and the call would otherwise return true at once.
		/// </summary>
		private bool CheckCashInTransaction()
		{
			Logger?.LogWarning("[Bnr main module] Checking cash in transaction.");
			if (_bnrBase.TransactionStatus.CurrentTransaction == TransactionType.CashIn)
			{
				Logger?.LogWarning("[Bnr main module] Canceling cash in operation.");
				_bnrBase.Cancel();
				// No identification id is at hand for the cancelled cash-in. The wait therefore
				// takes the first completion with the same OperationId through
				// CheckOperationBufferByTransactionType, and its outcome is not checked.
				WaitOperationComplete((OperationId)_bnrBase.TransactionStatus.CurrentOperation, _bnrDefaultOperationTimeOutInMS);
				Logger?.LogWarning("[Bnr main module] CashInEnd operation.");
				IsCashInStarted = true;
				bool cashInEndResult = CashInEndOperation();
				Logger?.LogWarning($"[Bnr main module] CashInEnd operation finished : {cashInEndResult}.");
				return cashInEndResult;
			}
			else
				return true;
		}

		/// <summary>
		/// Returns the first completion with that id, or null. Unlike CheckOperationBuffer, it
		/// leaves the entry in _finishedOperations.
		/// </summary>
		private BNROperation GetOperationById(int identificationId)
		{
			BNROperation operation;
			lock (_bnrFinishedOperationsLocker)
			{
				operation = _finishedOperations.FirstOrDefault(o => o.IdentificationId == identificationId);
			}
			return operation;
		}

		/// <summary>
		/// Polls the bezel every 10 ms and returns true as soon as it is clear, or false once
		/// timeout ms pass with cash still there. The loop checks the time first, so a timeout of 0
		/// returns false without reading the status.
		/// </summary>
		private bool BezelStatusCheckWithTimeout(int timeout)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (sw.ElapsedMilliseconds < timeout)
			{
				var transactionStatus = _bnrBase.TransactionStatus;
				if (transactionStatus.CashAtBezel)
				{
					Thread.Sleep(10);
				}
				else
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// With an operation in progress, cash at the bezel counts as success without any command.
		/// Otherwise the device is reset and given 60 s, and a non-Ok result falls back to
		/// ErrorState. With no operation in progress, it returns the result of the timeout-only
		/// WaitOperationComplete, which pauses 10 s and reports whether a new unregistered
		/// completion finished Ok.
		/// </summary>
		private bool OfflineDeviceInitialization()
		{
			TransactionStatus transactionStatus = _bnrBase.TransactionStatus;
			if (transactionStatus.CurrentOperation > 0)
			{
				if (transactionStatus.CashAtBezel)
				{
					return true;
				}
				else
				{
					var result = _bnrBase.Reset();
					BNROperation operation = WaitOperationComplete(result, _bnrResetTimeOutInMS);
					if (operation.Result == BnrXfsErrorCode.Ok) return true;
					return ErrorState();
				}
			}
			else
				return WaitOperationComplete(_bnrDefaultOperationTimeOutInMS);
		}

		/// <summary>
		/// Reads the device status once and acts on three values. NotReady reports which door or
		/// interlock to check and returns false. SystemError reports module faults and returns
		/// true. UsbOffline tries offline recovery. Every other status returns false with nothing
		/// reported.
		/// </summary>
		private bool ErrorState()
		{
			Logger?.LogWarning("[Bnr main module] Error state checking.");
			Status status = _bnrBase.Status;
			if (status.DeviceStatus == DeviceStatus.NotReady)
			{
				if (status.SafeDoorStatus == SafeDoorStatus.Open)
				{
					Logger?.LogError("[Bnr main module] Bnr device error. Ensure interlock is up and cash modules lock is at 12 o‟clock");
					OnError?.Invoke(new DeviceError
					{
						Description = $"Bnr device error. Ensure interlock is up and cash modules lock is at 12 o‟clock",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Warning,
						Key = "bnr_interlock_status_error"
					});
				}
				else
				{
					Logger?.LogError("[Bnr main module] Ensure Spine Door, Positioner Door, and Recognition Sensor Door is closed");
					OnError?.Invoke(new DeviceError
					{
						Description = $"Bnr device error. Ensure Spine Door, Positioner Door, and Recognition Sensor Door is closed",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Warning,
						Key = "bnr_safe_door_status"
					});
				}

				return false;
			}
			else if (status.DeviceStatus == DeviceStatus.SystemError)
			{
				return HardwareErrorHandling();
			}
			else if (status.DeviceStatus == DeviceStatus.UsbOffline)
			{
				Logger?.LogError("[Bnr main module] Device offline.");
				return OfflineDeviceInitialization();
			}
			return false;
		}

		/// <summary>
		/// Reports the system status, then each module's faults. It returns true whatever was
		/// found, so ErrorState treats a SystemError as handled once it is reported.
		/// </summary>
		private bool HardwareErrorHandling()
		{
			SystemStatusOverview systemStatusOverview = _bnrBase.SystemStatusOverview;
			CheckSystemStatus(systemStatusOverview);
			foreach (Module.StatusOverview module in systemStatusOverview.ModuleStatusOverviews)
			{
				CheckModuleBillTransportStatus(module);
			}
			return true;
		}

		/// <summary>
		/// Dispatches on the runtime type of each module overview. Main module, loader, recycler
		/// and spine also get a bill-transport check; bundler and cashbox report only their error
		/// codes; any other module type is ignored.
		/// </summary>
		private void CheckModuleBillTransportStatus(Module.StatusOverview module)
		{
			switch (module)
			{
				case Module.MainModule.StatusOverview statusOverview:
					DecodeMainModuleErrors(statusOverview);
					if (statusOverview.BillTransportStatus != BillTransportStatus.Ok)
					{
						OnError?.Invoke(new DeviceError
						{
							Description = $"Main module bill transport error: {statusOverview.BillTransportStatus.ToString()}",
							DeviceType = Entities.Enums.DeviceType.CashReceiver,
							ErrorType = ErrorType.Device,
							Key = "bnr_main_module_bill_transport_error"
						});
					}
					break;
				case Module.Bundler.StatusOverview statusOverview:
					DecodeBundlerModuleErrors(statusOverview);
					break;
				case Module.Cashbox.StatusOverview statusOverview:
					DecodeCashboxModuleErrors(statusOverview);
					break;
				case Module.Loader.StatusOverview statusOverview:
					DecodeLoaderModuleErrors(statusOverview);
					if (statusOverview.BillTransportStatus != BillTransportStatus.Ok)
					{
						OnError?.Invoke(new DeviceError
						{
							Description = $"Loader bill transport error: {statusOverview.BillTransportStatus.ToString()}",
							DeviceType = Entities.Enums.DeviceType.CashReceiver,
							ErrorType = ErrorType.Device,
							Key = "bnr_loader_bill_transport_error"
						});
					}
					break;
				case Module.Recycler.StatusOverview recycler:
					DecodeRecyclerModuleErrors(recycler);
					if (recycler.BillTransportStatus != BillTransportStatus.Ok)
					{
						OnError?.Invoke(new DeviceError
						{
							Description = $"Recycler bill transport error: {recycler.BillTransportStatus.ToString()}",
							DeviceType = Entities.Enums.DeviceType.CashReceiver,
							ErrorType = ErrorType.Device,
							Key = "bnr_recycler_bill_transport_error"
						});
					}
					break;
				case Module.Spine.StatusOverview spine:
					DecodeSpineModuleErrors(spine);
					if (spine.BillTransportStatus != BillTransportStatus.Ok)
					{
						OnError?.Invoke(new DeviceError
						{
							Description = $"Spine bill transport error: {spine.BillTransportStatus.ToString()}",
							DeviceType = Entities.Enums.DeviceType.CashReceiver,
							ErrorType = ErrorType.Device,
							Key = "bnr_spine_bill_transport_error"
						});
					}
					break;

				default:
					break;

			}
		}

		/// <summary>
		/// Makes three independent checks. A non-Ok error code goes to OnError with the code's name
		/// in the key, as bnr_system_status_error_ followed by the enum name. A non-Ok operational
		/// status goes to OnIncorrectState. A transport fault is passed to
		/// CheckBillTransportStatus.
		/// </summary>
		private void CheckSystemStatus(SystemStatusOverview systemStatusOverview)
		{
			SystemStatus systemStatus = systemStatusOverview.SystemStatus;
			if (systemStatus.ErrorCode != SystemErrorCode.Ok)
			{
				OnError?.Invoke(new DeviceError()
				{
					Description = $"System error: {systemStatus.ErrorCode.ToString()}",
					DeviceType = Entities.Enums.DeviceType.CashReceiver,
					ErrorType = ErrorType.Device,
					Key = "bnr_system_status_error_" + systemStatus.ErrorCode.ToString(),
				});
			}
			if (systemStatus.OperationalStatus != OperationalStatus.Ok)
				OnIncorrectState?.Invoke(new DeviceError()
				{
					Description = $"System operation status error: {systemStatus.OperationalStatus.ToString()}",
					DeviceType = Entities.Enums.DeviceType.CashReceiver,
					ErrorType = ErrorType.Device,
					Key = "bnr_system_status_operational_error_" + systemStatus.OperationalStatus.ToString(),
				});
			if (systemStatus.BillTransportStatus != BillTransportStatus.Ok)
				CheckBillTransportStatus(systemStatus.BillTransportStatus);
		}

		/// <summary>
		/// Resets and closes the USB device with 500 ms pauses, then runs Init. If Init returns
		/// false, it reloads the USB stack, waits 10 s for an unregistered completion that finished
		/// Ok, throws BnrUsbException when none did, and otherwise tries Init once more. An
		/// exception from either Init call passes through.
		/// </summary>
		public bool ConnectionRecovery()
		{
			_bnrBase.ResetUsbDevice();
			Thread.Sleep(500);
			_bnrBase.Close();
			Thread.Sleep(500);
			var openResult = Init();
			if (!openResult)
			{
				_bnrBase.KillUsbAndReload();
				var result = WaitOperationComplete(_bnrDefaultOperationTimeOutInMS);
				if (!result)
				{
					throw new BnrUsbException("Usb connection error.");
				}
				openResult = Init();
			}
			return openResult;
		}

		/// <summary>
		/// Resets the device only when its status is not UsbReady, giving the reset 60 s, and
		/// throws when the result is not Ok. The finished list is cleared in every non-throwing
		/// case, so completions from earlier commands cannot answer later waits.
		/// </summary>
		public void MakeBnrOperational()
		{
			Status moduleStatus = _bnrBase.Status;
			Logger?.LogInformation($"[Bnr main module] Device status {moduleStatus.DeviceStatus}");
			if (moduleStatus.DeviceStatus != DeviceStatus.UsbReady)
			{
				Logger?.LogInformation("[Bnr main module] Device is offline. Trying to restart Bnr device");
				var result = _bnrBase.Reset();
				BNROperation operation = WaitOperationComplete(result, _bnrResetTimeOutInMS);
				if (operation.Result != BnrXfsErrorCode.Ok)
				{
					Logger?.LogWarning($"[Bnr main module] Bnr reset failed. Status : {operation.Result}");
					throw new Exception("Bnr reset failed.");
				}
				Logger?.LogInformation($"[Bnr main module] Bnr reset status : {operation.Result}");
			}
			lock (_bnrFinishedOperationsLocker)
			{
				_finishedOperations = new List<BNROperation>();
			}
		}

		/// <summary>
		/// Builds one entry per logical cash unit, pairing its denomination with the count of the
		/// physical unit that has the same UnitId. With a value of 5000 and currency UAH the
		/// Denomination is "5000 UAH"; the value is not divided by _multiplier. Any exception is
		/// reported through OnError and yields null rather than a partial list.
		/// </summary>
		public List<DenominationBillCount> GetMoneyStatus()
		{
			Logger?.LogInformation("[Bnr main] Get money status");
			List<DenominationBillCount> moneymodel;
			try
			{
				List<DenominationBillCount> resultMoneyModel = new List<DenominationBillCount>();
				CashUnit cashUnit = _bnrBase.CashUnit;
				for (int i = 0; i < cashUnit.LogicalCashUnits.Count; i++)
				{
					int denominationValue = cashUnit.LogicalCashUnits[i].CashType.Value;
					int billsCount = cashUnit.PhysicalCashUnits.Where(p => p.UnitId == cashUnit.LogicalCashUnits[i].UnitId).FirstOrDefault().Count;
					resultMoneyModel.Add(new DenominationBillCount { Count = billsCount, Denomination = String.Join(" ", denominationValue.ToString(), cashUnit.LogicalCashUnits[i].CashType.CurrencyCode) });
				}
				moneymodel = resultMoneyModel;
			}
			catch (Exception e)
			{
				Logger?.LogError(e, "[Cpi bnr] GetMoneyStatus error: " + e.Message);
				OnError?.Invoke(new DeviceError()
				{
					Description = e.Message,
					DeviceType = Entities.Enums.DeviceType.CashReceiver,
					ErrorType = ErrorType.Critical,
					Key = "bnr_get_money_status_error",
				});
				moneymodel = null;
			}
			return moneymodel;
		}

		public DeviceStatus? GetDeviceStatus()
		{
			// Null when _bnrBase is null. CheckDeviceStatus treats null as not UsbReady.
			return _bnrBase?.DeviceStatus;
		}


		/// <summary>
		/// Only Stop, Jam, BillError and TransportError are reported, each through OnIncorrectState
		/// with its own key; other values are ignored.
		/// </summary>
		private void CheckBillTransportStatus(BillTransportStatus systemStatusBillTransportStatus)
		{
			switch (systemStatusBillTransportStatus)
			{
				case BillTransportStatus.Stop:
					OnIncorrectState?.Invoke(new DeviceError
					{
						Description = $"Bnr bill transport status error. One or more bills are stopped in the transport system due to a power down, system restart, system opening or a hardware failure",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_bill_transport_error_stop"
					});
					break;
				case BillTransportStatus.Jam:
					OnIncorrectState?.Invoke(new DeviceError
					{
						Description = $"Bnr bill transport status error. Jam has occurred",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_bill_transport_error_jam"
					});
					break;
				case BillTransportStatus.BillError:
					OnIncorrectState?.Invoke(new DeviceError
					{
						Description = $"Bnr bill transport status error. A non transportable bill or bundle has been detected in the transport system (odd shape)",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_bill_transport_error_bill_error"
					});
					break;
				case BillTransportStatus.TransportError:
					OnIncorrectState?.Invoke(new DeviceError
					{
						Description = $"Bnr bill transport status error. An error has been detected in the transport system (without bill inside).",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_bill_transport_error_transport_error"
					});
					break;
				default:
					break;
			}
		}

		private void DecodeBillTransportStatus(Module.StatusOverview module)
		{
		}

		/// <summary>
		/// Reports BootRunning and Abort with the module id in the key, so a module with id 2 gives
		/// bnr_module_2_boot_running. Other codes are ignored.
		/// </summary>
		private void DecodeMainModuleErrors(Module.MainModule.StatusOverview module)
		{
			switch (module.ErrorCode)
			{
				case Module.MainModule.ErrorCode.BootRunning:
					OnError?.Invoke(new DeviceError
					{
						Description = $"Exit application. Re-issue .zconf file with desired firmware via BNRflash. Module : {module.Id}",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = $"bnr_module_{module.Id}_boot_running"
					});
					break;
				case Module.MainModule.ErrorCode.Abort:
					OnError?.Invoke(new DeviceError
					{
						Description = $"Software version is incompatible with main module. Module : {module.Id}",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = $"bnr_module_{module.Id}_incompatible_software"
					});
					break;
			}
		}

		/// <summary>
		/// Only SoftwareIncompatible is reported, under an init-required message and a key that
		/// carries the module id. Every other code returns silently.
		/// </summary>
		private void DecodeBundlerModuleErrors(Module.Bundler.StatusOverview module)
		{
			Module.Bundler.ErrorCode moduleErrorCode = module.ErrorCode;
			if (moduleErrorCode != Module.Bundler.ErrorCode.SoftwareIncompatible) return;
			OnError?.Invoke(new DeviceError
			{
				Description = $"Bundler module error: init required. Module : {module.Id}",
				DeviceType = Entities.Enums.DeviceType.CashReceiver,
				ErrorType = ErrorType.Device,
				Key = $"bnr_module_{module.Id}_init_required"
			});
		}

		/// <summary>
		/// BootRunning and ModuleMissing are reported with fixed keys, so several cashbox modules
		/// with the same fault share one key; the id appears only in the description.
		/// </summary>
		private void DecodeCashboxModuleErrors(Module.Cashbox.StatusOverview module)
		{
			switch (module.ErrorCode)
			{
				case Module.Cashbox.ErrorCode.BootRunning:
					OnError?.Invoke(new DeviceError
					{
						Description = $"Cashbox module error: boot running. Module : {module.Id}",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_cashbox_module_boot_running"
					});
					break;
				case Module.Cashbox.ErrorCode.ModuleMissing:
					OnError?.Invoke(new DeviceError
					{
						Description = $"Cashbox module error: module missing. Module : {module.Id}",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_cashbox_module_module_missing",
					});
					break;
			}
		}

		/// <summary>
		/// Matches on codes from the shared Module.ErrorCode enum. BootRunning and ModuleOpened are
		/// reported with fixed keys, and other codes are ignored.
		/// </summary>
		private void DecodeLoaderModuleErrors(Module.Loader.StatusOverview module)
		{
			switch (module.ErrorCode)
			{
				case Module.ErrorCode.BootRunning:
					OnError?.Invoke(new DeviceError
					{
						Description = $"Loader module error: boot running. Module : {module.Id}",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_loader_module_boot_running",
					});
					break;
				case Module.ErrorCode.ModuleOpened:
					OnError?.Invoke(new DeviceError
					{
						Description = $"Loader module error: module opened. Module : {module.Id}",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_loader_module_opened",
					});
					break;
			}
		}

		/// <summary>
		/// CouldNotLoadMoney and ModuleOpened are reported; every other code is ignored.
		/// </summary>
		private void DecodeRecyclerModuleErrors(Module.Recycler.StatusOverview module)
		{
			switch (module.ErrorCode)
			{
				case Module.ErrorCode.CouldNotLoadMoney:
					OnError?.Invoke(new DeviceError
					{
						Description = $"Recycler module error: cannot extract bill. Module : {module.Id}",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_recycler_module_cannot_extract_bill"
					});
					break;
				case Module.ErrorCode.ModuleOpened:
					OnError?.Invoke(new DeviceError
					{
						Description = $"Recycler module error: module opened. Module : {module.Id}",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_recycler_module_opened"
					});
					break;
			}
		}

		/// <summary>
		/// Handles the same two codes as DecodeRecyclerModuleErrors and reports them with that
		/// method's descriptions and keys.
		/// </summary>
		private void DecodeSpineModuleErrors(Module.Spine.StatusOverview module)
		{
			switch (module.ErrorCode)
			{
				case Module.ErrorCode.CouldNotLoadMoney:
					OnError?.Invoke(new DeviceError
					{
						Description = $"Recycler module error: cannot extract bill. Module : {module.Id}",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_recycler_module_cannot_extract_bill"
					});
					break;
				case Module.ErrorCode.ModuleOpened:
					OnError?.Invoke(new DeviceError
					{
						Description = $"Recycler module error: module opened. Module : {module.Id}",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Device,
						Key = "bnr_recycler_module_opened",
					});
					break;
			}
		}

		/// <summary>
		/// Blocks the calling thread until the session ends. withTimeout is false, so a single
		/// CashIn wait never times out; only the tokens, ForceStopCashReceiving or a device state
		/// end the session.
		/// </summary>
		public void AcceptAmount(CancellationToken paymentFinishToken, CancellationToken cancellationToken)
		{
			Accept(paymentFinishToken, cancellationToken, false);
		}

		/// <summary>
		/// Runs one acceptance session. Counters and the finished list are reset, the cash-in is
		/// opened, and the loop accepts one note per CashIn until a stop request, a CashIn timeout,
		/// a failed escrow restart, or a full or faulty cashbox ends it. It always returns null and
		/// does not close the cash-in; IsCashInStarted stays set for CashInEndOperation. If the
		/// cash-in cannot be opened, ErrorState reports the device state and a Critical error
		/// follows.
		/// </summary>
		private XfsCashOrder Accept(CancellationToken paymentFinishToken, CancellationToken? cancellationToken = null, bool withTimeout = true)
		{
			using EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.AutoReset);
			_insertedAmount = 0;
			_escrowEmptied = false;
			_transactionStatus = DeviceTransactionStatus.InProgress;
			lock (_bnrFinishedOperationsLocker)
			{
				_finishedOperations = new List<BNROperation>();
			}

			var cashInStartOperation = CashInStart();
			Logger?.LogWarning($"[Bnr main module] Cash in operation status: {cashInStartOperation?.Result}");
			// A null result means CashInStart gave up after a BnrXfsException, and a non-Ok result
			// means the device refused to open the cash-in. Both take the else branch.
			if (cashInStartOperation != null && cashInStartOperation.Result == BnrXfsErrorCode.Ok)
			{
				do
				{
					Logger?.LogInformation("");
					if ((cancellationToken != null && cancellationToken.Value.IsCancellationRequested) || ForceStopCashReceiving)
					{
						// ForceStopCashReceiving is static and shared by every instance. It is
						// cleared here, once it has ended this session, so a single stop request
						// ends only the current session.
						ForceStopCashReceiving = false;
						_bnrBase.Cancel();
						Thread.Sleep(500);
						Logger?.LogInformation("[Bnr main module] Payment cancellation token canceled. Stopping cash in operations.");
						break;
					}

					// The finish token ends the session without the 500 ms pause used on
					// cancellation.
					if (paymentFinishToken.IsCancellationRequested)
					{
						_bnrBase.Cancel();
						Logger?.LogInformation("[Bnr main module]  Payment finish token canceled. Stopping cash in operations.");
						break;
					}

					// Placeholder only: CashIn either replaces it or throws, and the catch leaves
					// the loop before the placeholder is used.
					BNROperation cashOperation = new BNROperation();
					try
					{
						cashOperation = CashIn(paymentFinishToken, cancellationToken, withTimeout);
					}
					catch (TimeoutException e)
					{
						Logger?.LogError("[Bnr main module] Timeout error during cash in operation.");
						Logger?.LogError(e, $"[Bnr main module] " + e.Message);
						OnError?.Invoke(new DeviceError
						{
							Description = $"[Bnr main module] Timeout error during cash in operation.",
							DeviceType = Entities.Enums.DeviceType.CashReceiver,
							ErrorType = ErrorType.Critical,
							Key = "bnr_operation_timeout_error"
						});
						break;
					}

					Logger?.LogWarning("[Bnr] processing cash in operation");
					// The order matters. The note is reported first, then the escrow is checked
					// (which may close and reopen the cash-in; a failed reopen ends the session),
					// and only then the cashbox, whose Full or error state ends the session.
					ProcessCashInOperation(cashOperation);
					if (!CheckEscrowFull(cashOperation) || !CheckCashBoxStatus())
					{
						break;
					}
				} while (true);
				_transactionStatus = DeviceTransactionStatus.Ready;
				return null;
			}
			else
			{
				Logger?.LogWarning("[Bnr main module] Cash in operation failed. Calling Cash in end operation.");
				ErrorState();
				Logger?.LogWarning("[Bnr main module] Cash in end operation finished.");
				OnError?.Invoke(new DeviceError
				{
					Description = $"[Bnr main module] Unable to start cash in operation. Try to restart device or stop previous cash in operation",
					DeviceType = Entities.Enums.DeviceType.CashReceiver,
					ErrorType = ErrorType.Critical,
					Key = "bnr_cashInStart_operation_error",
				});
				_transactionStatus = DeviceTransactionStatus.Ready;
				return null;
			}
		}

		/// <summary>
		/// Closes an open cash-in under _cashInLocker. It first cancels any pending CashIn and
		/// waits 500 ms; if the device then reports no CashIn transaction, the call succeeds with
		/// nothing more to do. Otherwise CashInEnd gets 60 s, and a failure gets one more cancel
		/// and CashInEnd. Any exception is reported and returns false.
		/// </summary>
		public bool CashInEndOperation()
		{
			try
			{
				lock (_cashInLocker)
				{
					// Nothing in this class sets the flag back to false, so this early return is
					// taken only when neither CashInStart nor CheckCashInTransaction has run on
					// this instance.
					if (!IsCashInStarted)
					{
						Logger?.LogInformation($"[Bnr main module] CashInEndOperation IsCashInStarted state: {IsCashInStarted}");
						return true;
					}
					Logger?.LogInformation("[Bnr main module] Starting CashInEnd operation.");
					_bnrBase.Cancel();
					Thread.Sleep(500);
					if (_bnrBase.TransactionStatus.CurrentTransaction != TransactionType.CashIn) return true;
					int result = _bnrBase.CashInEnd();
					BNROperation operation = WaitOperationComplete(result, _bnrDefaultCashInOperationTimeOutInMS);
					Logger?.LogInformation("[Bnr main module] CashInEndOperation finished.");
					if (operation.Result != BnrXfsErrorCode.Ok)
					{
						_bnrBase.Cancel();
						Thread.Sleep(500);
						result = _bnrBase.CashInEnd();
						operation = WaitOperationComplete(result, _bnrDefaultCashInOperationTimeOutInMS);
						if (operation.Result != BnrXfsErrorCode.Ok)
						{
							OnError?.Invoke(new DeviceError
							{
								CreatedAt = DateTime.Now,
								Description = $"Error during CashInEnd operation. {operation.Result.ToString()}",
								DeviceType = Entities.Enums.DeviceType.CashReceiver,
								ErrorType = ErrorType.Critical,
								Key = "bnr_CashInEnd_operation_error",
							});
							return false;
						}
					}
					return true;
				}
			}
			catch (Exception e)
			{
				Logger?.LogError(e, "[Bnr] Error during CashInEndOperation : " + e.Message);
				OnError?.Invoke(new DeviceError
				{
					CreatedAt = DateTime.Now,
					Description = $"Error during CashInEnd operation",
					DeviceType = Entities.Enums.DeviceType.CashReceiver,
					ErrorType = ErrorType.Critical,
					Key = "bnr_CashInEnd_operation_error",
				});
				return false;
			}
		}

		/// <summary>
		/// Restarts the cash-in when the last CashIn ended in Failure or the escrow reports Full: a
		/// 5 s pause, CashInEnd with 10 s, a 3 s pause, then CashInStart. The CashInEnd outcome is
		/// not used; only the restart decides the result. Returns false when the restart fails and
		/// true otherwise, including when no restart was needed.
		/// </summary>
		private bool CheckEscrowFull(BNROperation cashInOperation)
		{
			Module.Bundler.StatusOverview statusOverview = GetEscrowStatus();
			if (cashInOperation.Result == BnrXfsErrorCode.Failure || !CheckEscrowBillStatus(statusOverview))
			{
				Thread.Sleep(5000);
				int result = _bnrBase.CashInEnd();
				var endoperation = WaitOperationComplete(result, _bnrDefaultOperationTimeOutInMS);
				Thread.Sleep(3000);
				var startoperation = CashInStart();
				// CashInStart returns null when it catches a BnrXfsException it does not retry, so
				// startoperation can be null here; that is a failed restart too.
				if (startoperation?.Result != BnrXfsErrorCode.Ok)
				{
					OnError?.Invoke(new DeviceError
					{
						Description = $"[Bnr main module] Error during restoring cash in process. {startoperation?.Result.ToString()}",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Critical,
					});
					return false;
				}
				_escrowEmptied = true;
				Logger?.LogError("[Bnr main module] Error during cash in operation.");
			}
			return true;
		}

		/// <summary>
		/// Full forces the restart in CheckEscrowFull, Stuffed is only logged, and every other
		/// status passes.
		/// </summary>
		private bool CheckEscrowBillStatus(Module.Bundler.StatusOverview escrowStatus)
		{
			if (escrowStatus.BillStorageStatus == BillStorageStatus.Full)
			{
				Logger?.LogWarning("[Bnr main module] Escrow`s full need for move cash to cashbox.");
				return false;
			}
			else
			{
				if (escrowStatus.BillStorageStatus == BillStorageStatus.Stuffed)
				{
					Logger?.LogWarning("[Bnr main module] Escrow`s almost full.");
				}
				return true;
			}
		}

		/// <summary>
		/// Finds the bundler by exact runtime type, so a subclass of Bundler.StatusOverview would
		/// not match. With no bundler the result is null.
		/// </summary>
		private Module.Bundler.StatusOverview GetEscrowStatus()
		{
			return (Module.Bundler.StatusOverview)_bnrBase.SystemStatusOverview.ModuleStatusOverviews.FirstOrDefault(m => object.Equals(m.GetType(), typeof(Module.Bundler.StatusOverview)));
		}

		/// <summary>
		/// A non-Ok CashIn is only logged. An Ok one with a positive amount adds to the total and
		/// reports one note: for an amount of 20000 in UAH with a multiplier of 100, the
		/// Denomination is "200 UAH" and Value stays 20000. A null CashOrder makes the lifted
		/// comparison false, so nothing is reported.
		/// </summary>
		private void ProcessCashInOperation(BNROperation cashInOperation)
		{
			Logger?.LogInformation("[Bnr main] ProcessCashInOperation");
			if (cashInOperation.Result != BnrXfsErrorCode.Ok)
			{
				Logger?.LogError("[Bnr main module] Error during cash in operation.");
			}
			else
			{
				if (cashInOperation.CashOrder?.Denomination.Amount > 0)
				{
					_insertedAmount += cashInOperation.CashOrder.Denomination.Amount;
					_onAmountAccept?.Invoke(
						new Entities.Models.MoneyModel
						{
							Count = 1,
							Denomination = String.Join(" ", (cashInOperation.CashOrder.Denomination.Amount / _multiplier), cashInOperation.CashOrder.Currency.CurrencyCode),
							Value = cashInOperation.CashOrder.Denomination.Amount,
							MoneyType = Entities.Enums.MoneyType.Banknote,
						}
					);
				}
				// Every Ok CashIn empties _finishedOperations, discarding any other completions
				// that arrived during the wait, so the next CashIn wait starts from a clean list.
				lock (_bnrFinishedOperationsLocker)
				{
					_finishedOperations.Clear();
				}
			}
		}

		/// <summary>
		/// Full ends the session without an error event. Stuffed raises a Critical error but lets
		/// acceptance go on. A non-Ok error code raises one and ends the session. The two casts
		/// throw InvalidCastException if the wrapper returns other types.
		/// </summary>
		private bool CheckCashBoxStatus()
		{
			Logger?.LogInformation("[Bnr main] CheckCashBoxStatus");
			Module.Cashbox.Status status = (Module.Cashbox.Status)((Module.Module)_bnrBase.Cashbox).Status;
			if (status.BillStorageStatus == BillStorageStatus.Full)
			{
				return false;
			}
			else
			{
				if (status.BillStorageStatus == BillStorageStatus.Stuffed)
				{
					Logger?.LogWarning("[Bnr main module] Cashbox almost full.");
					OnError?.Invoke(new DeviceError()
					{
						Description = $"Cashbox almost full",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Critical
					});
				}
				if (status.ErrorCode != Module.Cashbox.ErrorCode.Ok)
				{
					Logger?.LogWarning("[Bnr main module] Cashbox error: " + status.ErrorCode + ".");
					OnError?.Invoke(new DeviceError()
					{
						Description = $"[Bnr main module] Cashbox error: " + status.ErrorCode + ".",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Critical
					});
					return false;
				}
				else
					return true;
			}
		}

		/// <summary>
		/// OnBeginProcessingEnteredMoney fires before each note is requested, once per loop turn in
		/// Accept.
		/// </summary>
		private BNROperation CashIn(CancellationToken paymentFinishToken, CancellationToken? cancellationToken, bool timeout)
		{
			Logger?.LogInformation("[Bnr main] CashIn");
			OnBeginProcessingEnteredMoney?.Invoke();
			int result = _bnrBase.CashIn();
			Logger?.LogInformation("[Bnr main module] Cash in started.");
			BNROperation operation = WaitCashInComplete(result, paymentFinishToken, cancellationToken, timeout);
			Logger?.LogInformation("[Bnr main module] Cash in operation complete.");
			return operation;
		}

		/// <summary>
		/// IsCashInStarted is set as soon as the wait returns, whatever result the device gave. The
		/// catch sits outside the lock, so the lock is released before a retry takes it again; with
		/// the default of 3, that makes up to four CashInStart commands in all.
		/// </summary>
		private BNROperation CashInStart(int retries = 3)
		{
			try
			{
				lock (_cashInLocker)
				{
					Logger?.LogInformation("[Bnr main] CashInStart");
					Logger?.LogInformation("[Bnr main module] Cash in operation starting...");
					int result = _bnrBase.CashInStart();
					BNROperation operation = WaitOperationComplete(result, _bnrDefaultCashInOperationTimeOutInMS);
					IsCashInStarted = true;
					return operation;
				}
			}
			catch (BnrXfsException e)
			{
				// On an exception whose message contains "Xfs error", the device is reset and the
				// start is retried by recursion, at most three times. After that, and for any
				// other BnrXfsException, the result is null.
				if (e.Message.Contains("Xfs error") && retries > 0)
				{
					_bnrBase.Reset();
					Thread.Sleep(1000);
					return CashInStart(retries - 1);
				}
				Logger?.LogError(e, "[Bnr main module] Cash in operation error. " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// Runs Accept with the token as its finish token and no cancellation token, so cancelling
		/// it ends the session through the finish path. The session never times out.
		/// </summary>
		public void MoneyUploading(CancellationToken cancellationToken)
		{
			Logger?.LogInformation("[Bnr main] MoneyUploading");
			_transactionStatus = DeviceTransactionStatus.InProgress;
			Accept(cancellationToken, null, false);
			_transactionStatus = DeviceTransactionStatus.Ready;
		}

		public void SetLoaderCuContent(uint value, string pcuName = "LO1")
		{
			_bnrBase.SetLoaderCuContent(value, pcuName);
		}

		/// <summary>
		/// Clears Locked on every physical unit and writes the whole configuration back in one
		/// call.
		/// </summary>
		private void UnblockCashUnits()
		{
			CashUnit cashUnit = _bnrBase.CashUnit;
			for (int i = 0; i < cashUnit.PhysicalCashUnits.Count; i++)
			{
				cashUnit.PhysicalCashUnits[i].Locked = false;
			}
			_bnrBase.UpdateCashUnit(cashUnit);
		}

		/// <summary>
		/// Locks each physical unit that backs a CashBox logical unit, matched by PhysicalName, and
		/// writes the configuration back in one call.
		/// </summary>
		private void BlockCashBoxUnits()
		{
			CashUnit cashUnit = _bnrBase.CashUnit;
			List<LogicalCashUnit> cashBoxUnits = cashUnit.LogicalCashUnits.Where(l => l.CuKind == CashUnitKind.CashBox).ToList();
			foreach (LogicalCashUnit unit in cashBoxUnits)
			{
				cashUnit.PhysicalCashUnits.FirstOrDefault(p => p.Name == unit.PhysicalName).Locked = true;
			}

			_bnrBase.UpdateCashUnit(cashUnit);
		}

		private void UnlockCashBoxUnits()
		{
		}

		public void UpdateCashUnit(CashUnit cashUnitConfig)
		{
			_bnrBase.UpdateCashUnit(cashUnitConfig);
		}

		/// <summary>
		/// Blocks until this thread owns the static mutex. A thread that already owns it acquires
		/// it again and must release it as many times.
		/// </summary>
		public void WaitOneOperationMutex()
		{
			Logger?.LogWarning("[Bnr] Locking execution mutex...");
			_operationMutexObj.WaitOne();
		}

		/// <summary>
		/// Throws ApplicationException when the calling thread does not own the mutex.
		/// </summary>
		public void ReleaseOperationMutex()
		{
			Logger?.LogWarning("[Bnr] Releasing execution mutex...");
			_operationMutexObj.ReleaseMutex();
		}

		/// <summary>
		/// Polls every 100 ms for the completion with this id. With withTimeout false it waits
		/// until a completion or a stop request arrives; with true it throws TimeoutException after
		/// 60 s. A stop request returns the operation marked Cancel, after cancelling the device
		/// and pausing 1 s.
		/// </summary>
		private BNROperation WaitCashInComplete(int identificationId, CancellationToken paymentFinishToken, CancellationToken? cancellationToken, bool withTimeout)
		{
			BNROperation operation = new BNROperation(identificationId);
			_registeredOperations.Add(operation);
			var sw = Stopwatch.StartNew();
			while (!withTimeout || sw.ElapsedMilliseconds < _bnrDefaultCashInOperationTimeOutInMS)
			{
				if ((cancellationToken != null && cancellationToken.Value.IsCancellationRequested) || paymentFinishToken.IsCancellationRequested || ForceStopCashReceiving)
				{
					// ForceStopCashReceiving stays set, so Accept sees it before the next note and
					// ends the session.
					Logger?.LogInformation("[Bnr main module] CashIn operation canceled.");
					operation.Result = BnrXfsErrorCode.Cancel;
					_bnrBase.Cancel();
					Thread.Sleep(1000);
					return operation;
				}
				if (CheckOperationBuffer(operation))
					return operation;
				Thread.Sleep(100);
			}
			operation.Result = BnrXfsErrorCode.Cancel;
			Logger?.LogWarning("[Bnr main module] CashIn operation timed out.");
			throw new TimeoutException("[Bnr main module] CashIn operation timed out.");
		}

		/// <summary>
		/// Waits up to 10 s on the handle and returns the registered operation whether or not the
		/// handle was signalled, without checking its result.
		/// </summary>
		private BNROperation WaitOperationComplete(int identificationId, EventWaitHandle ewh)
		{
			BNROperation operation = new BNROperation(identificationId, ewh);
			_registeredOperations.Add(operation);
			ewh.WaitOne(_bnrDefaultOperationTimeOutInMS);
			return operation;
		}

		/// <summary>
		/// Nothing else holds ewh, so WaitOne acts as a fixed pause of timeOut ms. Afterwards it
		/// compares _operationBuffer with the copy taken before: if 2 unregistered completions were
		/// buffered before and 3 after, the new one decides the result, true only when it finished
		/// Ok. With no new entry the result is false.
		/// </summary>
		private bool WaitOperationComplete(int timeOut)
		{
			using EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.AutoReset);
			List<BNROperation> bufferedBefore = new List<BNROperation>(_operationBuffer);
			ewh.WaitOne(timeOut);
			if (_operationBuffer.Count > bufferedBefore.Count)
			{
				List<BNROperation> newOperations = _operationBuffer.Where(x => !bufferedBefore.Contains(x)).ToList();
				var newOperation = newOperations.FirstOrDefault();
				return newOperation != null && newOperation.Result == BnrXfsErrorCode.Ok;
			}
			return false;
		}

		/// <summary>
		/// Polls every 10 ms for the completion with this id. On timeout the operation comes back
		/// as constructed, without a device result, and callers decide by its Result.
		/// </summary>
		private BNROperation WaitOperationComplete(int identificationId, int timeOut)
		{
			BNROperation operation = new BNROperation(identificationId);
			_registeredOperations.Add(operation);
			Stopwatch sw = Stopwatch.StartNew();
			Logger?.LogWarning($"[Bnr main module] Entering operation complete loop for operation {identificationId}");
			while (sw.ElapsedMilliseconds < timeOut)
			{
				if (CheckOperationBuffer(operation))
					return operation;
				Thread.Sleep(10);
			}
			Logger?.LogInformation("[Bnr main module] Operation finished.");
			return operation;
		}

		/// <summary>
		/// Matches by OperationId instead of id, taking the first completion of that kind in
		/// _finishedOperations, which can be an earlier one of the same kind.
		/// </summary>
		private BNROperation WaitOperationComplete(OperationId operationId, int timeOut)
		{
			using EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.AutoReset);
			BNROperation operation = new BNROperation { OperationId = operationId, };
			_registeredOperations.Add(operation);
			Stopwatch sw = Stopwatch.StartNew();
			Logger?.LogWarning("[Bnr main module] Entering operation complete loop");
			while (sw.ElapsedMilliseconds < timeOut)
			{
				if (CheckOperationBufferByTransactionType(operation))
					return operation;
				Thread.Sleep(10);
			}
			Logger?.LogInformation("[Bnr main module] Operation finished.");
			return operation;
		}

		/// <summary>
		/// On a match, the device values are copied into the caller's operation, and the matched
		/// entry and every entry with a smaller id are dropped from _finishedOperations.
		/// </summary>
		private bool CheckOperationBuffer(BNROperation operation)
		{
			BNROperation finishedOperation;
			lock (_bnrFinishedOperationsLocker)
			{
				finishedOperation = _finishedOperations.FirstOrDefault(o => o.IdentificationId == operation.IdentificationId);
			}
			if (finishedOperation != null)
			{
				Logger?.LogInformation(string.Format("[Bnr main module] Taking operation form operation buffer. {0} {1}. Current operation : {2}, {3}", finishedOperation.IdentificationId, operation.OperationId.ToString(), operation.IdentificationId, operation.OperationId.ToString()));
				operation.Update(finishedOperation);
				RemoveFinishedOperations(finishedOperation);
				return true;
			}
			return false;
		}

		private bool CheckOperationBufferByTransactionType(BNROperation operation)
		{
			BNROperation finishedOperation;
			lock (_bnrFinishedOperationsLocker)
			{
				// ToList takes a copy inside the lock, and matching is by operation kind only.
				finishedOperation = _finishedOperations.ToList().FirstOrDefault(o => o.OperationId == operation.OperationId);
			}
			if (finishedOperation != null)
			{
				Logger?.LogInformation(string.Format("[Bnr main module] Taking operation form operation buffer. {0} {1}. Current operation : {2}, {3}", finishedOperation.IdentificationId, operation.OperationId.ToString(), operation.IdentificationId, operation.OperationId.ToString()));
				operation.Update(finishedOperation);
				RemoveFinishedOperations(finishedOperation);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Removes the match, then every entry with a smaller IdentificationId. With ids 4, 5 and 7
		/// in the list and 5 matched, 5 and 4 are removed and 7 stays. An entry with a lower id is
		/// dropped even if no wait has taken it yet.
		/// </summary>
		private void RemoveFinishedOperations(BNROperation finishedOperation)
		{
			Logger?.LogWarning(string.Format("[Bnr main module] Removing finished operation : {0}, {1}, {2}", finishedOperation.IdentificationId, finishedOperation.OperationId.ToString(), finishedOperation.Result.ToString()));
			lock (_bnrFinishedOperationsLocker)
			{
				_finishedOperations.Remove(finishedOperation);
			}

			List<BNROperation> olderOperations;
			lock (_bnrFinishedOperationsLocker)
			{
				olderOperations = _finishedOperations.ToList().Where(o => o.IdentificationId < finishedOperation.IdentificationId).ToList();
			}
			if (olderOperations == null)
			{
				_logger?.LogInformation($"[BNRMainModule] RemoveFinishedOperations, empty list for {finishedOperation.IdentificationId} operation id");
				return;
			}

			foreach (var item in olderOperations)
			{
				Logger?.LogWarning(string.Format("[Bnr main module] Removing finished operation : {0}, {1}, {2}", item.IdentificationId, item.OperationId.ToString(), item.Result.ToString()));
				lock (_bnrFinishedOperationsLocker)
				{
					_finishedOperations.Remove(item);
				}
			}
		}

		/// <summary>
		/// Sends Denominate for the amount and waits up to 60 s. It returns true only for an Ok
		/// result.
		/// </summary>
		private bool Denominate(int amount, EventWaitHandle ewh)
		{
			Logger?.LogInformation("[Bnr main] Denominate");
			Logger?.LogInformation(string.Format("[Bnr main module] Denominate : {0}", amount));
			int result = _bnrBase.Denominate(amount);
			BNROperation operation = WaitOperationComplete(result, _bnrDefaultCashInOperationTimeOutInMS);
			Logger?.LogInformation("[Bnr main module] Denominate  operation status - " + Enum.GetName(typeof(BnrXfsErrorCode), operation.Result));
			if (operation.Result != BnrXfsErrorCode.Ok)
			{
				Logger?.LogInformation(string.Format("[Bnr main module] Denomination failed : {0}", operation.Result));
				return false;
			}
			Logger?.LogInformation("[Bnr main module] Denomination success.");
			return true;
		}

		/// <summary>
		/// Runs three steps, each given 60 s: Denominate, Dispense, then Present after a 500 ms
		/// pause. A failure at any step throws BnrDispenseAmountException; the final boolean
		/// argument is true only for the Denominate failure, which comes before Dispense is sent.
		/// On success it returns the requested amount unchanged.
		/// </summary>
		public int DispenseAmount(int amount, CancellationToken cancellationToken)
		{
			using EventWaitHandle ewh = new EventWaitHandle(false, EventResetMode.AutoReset);
			if (!Denominate(amount, ewh))
			{
				Logger?.LogError("[Bnr main module] DispenseAmount - Cannot denominate requested amount");
				throw new BnrDispenseAmountException(
					"Cannot denominate requested amount", decimal.Zero, amount, true);
			}

			Logger?.LogInformation("[Bnr main module] DispenseAmount : Dispensing amount.");
			int dispenseResult = _bnrBase.Dispense(amount);
			BNROperation operation = WaitOperationComplete(dispenseResult, _bnrDefaultCashInOperationTimeOutInMS);
			Logger?.LogWarning("[Bnr main module] DispenseAmount : dispense operation status - " + Enum.GetName(typeof(BnrXfsErrorCode), operation.Result));
			if (operation.Result != BnrXfsErrorCode.Ok)
			{
				Logger?.LogError("[Bnr main module] DispenseAmount - Dispense operation failed.");
				throw new BnrDispenseAmountException("Dispense operation failed. Status : " +
					operation.Result.ToString(), decimal.Zero, amount, false);
			}

			Logger?.LogInformation("[Bnr main module] DispenseAmount - Presenting amount.");
			Thread.Sleep(500);
			int presentResult = _bnrBase.Present();
			BNROperation presentOperation = WaitOperationComplete(presentResult, _bnrDefaultCashInOperationTimeOutInMS);
			if (presentOperation.Result != BnrXfsErrorCode.Ok)
			{
				Logger?.LogError("[Bnr main module] Error during present operation.");
				Logger?.LogWarning("Banknotes may not have been taken by the user.");
				throw new BnrDispenseAmountException("Error during present operation. Banknotes may not have been taken by the user", decimal.Zero,
					amount, false);
			}
			return amount;
		}

		/// <summary>
		/// NoItems yields a response with PayoutAmount 0, and any other non-Ok result throws. On
		/// Ok, the returned amount is the rolled-back total divided by _multiplier with integer
		/// division, so 15050 becomes 150. With no CashOrder the result is null.
		/// </summary>
		public PayoutResponse TransactionRollback()
		{
			Logger?.LogInformation("[Bnr main module] Transaction rollback.");
			int result = _bnrBase.CashInRollback();
			BNROperation operation = WaitOperationComplete(result, _bnrDefaultCashInOperationTimeOutInMS);
			if (operation.Result == BnrXfsErrorCode.NoItems)
			{
				return new PayoutResponse()
				{
					IsComplete = false,
					IsNotEnoughMoney = false,
					PayoutAmount = decimal.Zero,
				};
			}
			if (operation.Result != BnrXfsErrorCode.Ok)
			{
				throw new Exception("[Bnr main module] Transaction rollback operation failed.");
			}
			return operation.CashOrder != null
				? new PayoutResponse()
				{
					IsComplete = false,
					IsNotEnoughMoney = false,
					PayoutAmount = decimal.Parse((operation.CashOrder.Denomination.Amount / _multiplier).ToString())
				}
				: null;
		}

		public void SelfTest()
		{
			try
			{
			}
			catch (Exception e)
			{
				Logger?.LogError(e,e.Message);
			}
		}

		/// <summary>
		/// Any exception from Reboot gives false; true means only that Reboot returned without
		/// throwing.
		/// </summary>
		public bool ResetDevice()
		{
			try
			{
				_bnrBase.Reboot();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void Cancel()
		{
			_bnrBase.Cancel();
		}
		/// <summary>
		/// The cashbox models are read before the reset, so the returned counts are the ones the
		/// reset discards.
		/// </summary>
		public IEnumerable<MoneyModel> ResetCashboxContent(bool resetDepositCounters)
		{
			List<MoneyModel> moneyModels = GetCashboxMoneyModels();
			_bnrBase.ResetCashboxCuContent(resetDepositCounters);
			return moneyModels;
		}

		/// <summary>
		/// Maps a completion result to an event. Interruptions, unused fields, empty-escrow
		/// rollbacks, too-many-notes, unsupported items, busy and invalid data go to
		/// OnIncorrectState. The other listed codes go to OnError, with Error and OperationFailed
		/// marked Critical and HardwareError a Warning. Ok and unlisted codes raise nothing.
		/// </summary>
		private void OperationCompletedResult(BnrXfsErrorCode result)
		{
			switch (result)
			{
				case BnrXfsErrorCode.Ok:
					break;
				case BnrXfsErrorCode.Cancel:
					Logger?.LogWarning("The command has been interrupted.");
					OnIncorrectState?.Invoke(new DeviceError()
					{
						Description = $"The command has been interrupted.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_operation_cancelled"
					});
					break;
				case BnrXfsErrorCode.NotUsed:
					Logger?.LogWarning("Field not used.");
					OnIncorrectState?.Invoke(new DeviceError()
					{
						Description = $"Field not used.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_field_not_used"
					});
					break;
				case BnrXfsErrorCode.IllegalRequest:
					Logger?.LogWarning("Illegal request. Due to its current state, the BNR cannot accept this request.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"Illegal request. Due to its current state, the BNR cannot accept this request.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_illegal_request"
					});
					break;
				case BnrXfsErrorCode.Error:
					Logger?.LogWarning("A failure occurred during bills move, due to an unexpected error or a bill jam.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"A failure occurred during bills move, due to an unexpected error or a bill jam.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Critical,
						Key = "bnr_operation_cash_device_error"
					});
					break;
				case BnrXfsErrorCode.NoItems:
					Logger?.LogWarning("No bills were rolled back because escrow is empty.");
					OnIncorrectState?.Invoke(new DeviceError
					{
						Description = $"No bills were rolled back because escrow is empty.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_operation_no_bills"
					});
					break;
				case BnrXfsErrorCode.Failure:
					OnError?.Invoke(new DeviceError
					{
						Description = $"The command failed because the bundler module became full, due to bad positionning of bills on it.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_operation_cash_unit_failed"
					});
					Logger?.LogWarning("The command failed because the bundler module became full, due to bad positionning of bills on it.");
					break;
				case BnrXfsErrorCode.CashOutTooMany:
					Logger?.LogWarning("The request would require too many bills to be dispensed.");
					OnIncorrectState?.Invoke(new DeviceError
					{
						Description = $"The request would require too many bills to be dispensed.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_dispense_too_many_bills"
					});
					break;
				case BnrXfsErrorCode.HardwareError:
					OnError?.Invoke(new DeviceError
					{
						Description = $"A person has stopped the device operation. i.e. manipulating the outlet flap or inserting a bill at the inlet when it is not expected.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Warning,
						Key = "bnr_user_error"
					});
					Logger?.LogError("A person has stopped the device operation. i.e. manipulating the outlet flap or inserting a bill at the inlet when it is not expected.");
					break;
				case BnrXfsErrorCode.ActiveCashIn:
					Logger?.LogWarning("The device has already issued a cashInStart command.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"The device has already issued a cashInStart command.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_cash_in_active_error"
					});
					break;
				case BnrXfsErrorCode.InvalidCashUnit:
					Logger?.LogWarning("Invalid cash unit ID.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"Invalid cash unit ID.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_invalid_cash_unit"
					});
					break;
				case BnrXfsErrorCode.InvalidCurrency:
					Logger?.LogWarning("Currency is not configured in the BNR.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"Currency is not configured in the BNR.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_invalid_currency"
					});
					break;
				case BnrXfsErrorCode.InvalidMix:
					Logger?.LogWarning("The number refers to a defined and reserved mix algorithm.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"The number refers to a defined and reserved mix algorithm.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_invalid_mix_number"
					});
					break;
				case BnrXfsErrorCode.NotDispensable:
					Logger?.LogWarning("The amount is not dispensable.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"The amount is not dispensable.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_amount_is_not_dispensable"
					});
					break;
				case BnrXfsErrorCode.NoActiveCashIn:
					Logger?.LogWarning("The device has not issued a cashInStart command.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"The device has not issued a cashInStart command.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_no_cash_in_started"
					});
					break;
				case BnrXfsErrorCode.NoHardware:
					Logger?.LogWarning("The module is not connected to the BNR.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"The module is not connected to the BNR.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_no_hardware"
					});
					break;
				case BnrXfsErrorCode.NotSupported:
					Logger?.LogWarning("The requested item (reports or other data) does not exit.");
					OnIncorrectState?.Invoke(new DeviceError
					{
						Description = $"The requested item (reports or other data) does not exit.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_requested_item_no_exist"
					});
					break;
				case BnrXfsErrorCode.OperationFailed:
					Logger?.LogWarning("The operation failed.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"The operation failed.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.Critical,
						Key = "bnr_operation_failed"
					});
					break;
				case BnrXfsErrorCode.Busy:
					Logger?.LogWarning("The BNR is busy (moving or about to move bill).");
					OnIncorrectState?.Invoke(new DeviceError
					{
						Description = $"The BNR is busy (moving or about to move bill).",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_device_busy"
					});
					break;
				case BnrXfsErrorCode.InvalidData:
					OnIncorrectState?.Invoke(new DeviceError
					{
						Description = $"One of the parameters given was invalid.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_operation_parameter_invalid"
					});
					break;
				case BnrXfsErrorCode.UnsupportedCommand:
					Logger?.LogWarning("The operation is not supported by this firmware.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"The operation is not supported by this firmware.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_operation_not_supported"
					});
					break;
				case BnrXfsErrorCode.CrcError:
					Logger?.LogWarning("Bad CRC file.");
					OnError?.Invoke(new DeviceError
					{
						Description = $"Bad CRC file.",
						DeviceType = Entities.Enums.DeviceType.CashReceiver,
						ErrorType = ErrorType.SomethingHasErrorsButCanBeFixed,
						Key = "bnr_firmware_error"
					});
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Device completion callback. A completion whose id is not in _registeredOperations is still
		/// recorded and also placed in _operationBuffer, which is what the timeout-only
		/// WaitOperationComplete compares against. Every completion, known or not, ends up in
		/// _finishedOperations, where the waiting methods pick it up.
		/// </summary>
		private void Bnr_OperationCompletedEvent(int identificationId, OperationId operationId, BnrXfsErrorCode result, BnrXfsErrorCode extendedResult, object Data)
		{
			// The registered operation object itself is later added to _finishedOperations, so
			// CheckOperationBuffer finds and updates the same instance the waiter holds.
			BNROperation operation = _registeredOperations.FirstOrDefault(o => o.IdentificationId == identificationId);
			if (operation == null)
			{
				Logger?.LogError("Unknown operation...");
				operation = new BNROperation { OperationId = operationId, Result = result, ExtendedResult = extendedResult };
				_operationBuffer.Add(operation);
			}


			Logger?.LogWarning(string.Format("[Bnr main module] operation result : {0}, {1}, {2}", identificationId, operationId.ToString(), result.ToString()));
			OperationCompletedResult(result);
			operation.OperationId = operationId;

			// For Ok results of the listed kinds, Data is cast to XfsCashOrder, which throws
			// InvalidCastException for any other payload.
			switch (operationId)
			{
				case OperationId.Reset:
					Logger?.LogWarning("operationCompleteOccured on a reset ");
					break;
				case OperationId.CashIn:
					if (result == BnrXfsErrorCode.Ok)
					{
						operation.CashOrder = (XfsCashOrder)Data;
					}
					Logger?.LogInformation("operationCompleteOccured on a cashIn ");
					break;
				case OperationId.CashInStart:
					if (result == BnrXfsErrorCode.Ok)
					{
						operation.CashOrder = (XfsCashOrder)Data;
					}
					Logger?.LogInformation("operationCompleteOccured on a cashInStart");
					break;
				case OperationId.CashInEnd:
					if (result == BnrXfsErrorCode.Ok)
					{
						operation.CashOrder = (XfsCashOrder)Data;
						Logger?.LogInformation("operationCompleteOccured on a cashInEnd ");
					}
					else
						Logger?.LogInformation("Error during cashInEnd.");
					break;
				case OperationId.CashInRollback:
					if (result == BnrXfsErrorCode.Ok)
					{
						operation.CashOrder = (XfsCashOrder)Data;
						Logger?.LogInformation("operationCompleteOccured on a CashinRollBack ");
					}
					else
						Logger?.LogInformation("Error during CashinRollBack.");
					break;
				case OperationId.Denominate:
					if (result == BnrXfsErrorCode.Ok)
					{
						operation.CashOrder = (XfsCashOrder)Data;
						Logger?.LogInformation("operationCompleteOccured on a denominate ");
					}
					break;
				case OperationId.Dispense:
					if (result == BnrXfsErrorCode.Ok)
					{
						operation.CashOrder = (XfsCashOrder)Data;
						Logger?.LogInformation("operationCompleteOccured on a dispense ");
					}
					break;
				case OperationId.Present:
					if (result == BnrXfsErrorCode.Ok)
					{
						operation.CashOrder = (XfsCashOrder)Data;
						Logger?.LogInformation("operationCompleteOccured on a present ");
					}

					break;
				case OperationId.Empty:
					if (result == BnrXfsErrorCode.Ok)
					{
						operation.CashOrder = (XfsCashOrder)Data;
						Logger?.LogInformation("[Bnr main module] operationCompleteOccured on a empty");
					}

					break;
				default:
					Logger?.LogWarning("Unexpected OperationCompleteOccured ");
					break;
			}
			// Update receives the raw values for every kind, including Reset and unlisted kinds
			// that got no CashOrder above.
			operation.Update(operationId, result, extendedResult, Data);
			lock (_bnrFinishedOperationsLocker)
			{
				_finishedOperations.Add(operation);
			}
		}

		/// <summary>
		/// Returns the smallest recycler denomination. Min throws InvalidOperationException when no
		/// recycler unit is configured.
		/// </summary>
		public int GetMinCashPayoutValue()
		{
			List<LogicalCashUnit> payoutUnits = _bnrBase.CashUnit.LogicalCashUnits;
			payoutUnits = payoutUnits.Where(m => m.CuKind == CashUnitKind.Recycler).ToList();
			return payoutUnits.Min(m => m.CashType.Value);
		}

		/// <summary>
		/// Null when the cash units cannot be read; otherwise one model per recycler unit. The
		/// Select is deferred, so the models are built each time the result is enumerated.
		/// </summary>
		public IEnumerable<BnrCashModel> GetPayoutInfo()
		{
			CashUnit cashUnit = null;
			List<LogicalCashUnit> list;
			try
			{
				Logger?.LogInformation($"[GetPayoutInfo] Get CashUnit");
				cashUnit = _bnrBase.CashUnit;
			}
			catch (Exception e)
			{
				Logger?.LogError("[GetPayoutInfo] Exception: " + e.Message);
				return null;
			}

			list = null;
			Logger?.LogInformation($"[GetPayoutInfo] cashUnit is null {cashUnit == null}");
			list = cashUnit != null
				? cashUnit.LogicalCashUnits.Where(u => u.CuKind == CashUnitKind.Recycler).ToList()
				: _bnrBase.CashUnit.LogicalCashUnits.Where(u => u.CuKind == CashUnitKind.Recycler).ToList();
			Logger?.LogInformation($"[GetPayoutInfo] cashUnit is null {cashUnit == null}");
			Logger?.LogError("GET PAYOUT INFO ERROR!!!!!!");
			return list.Select(m => new BnrCashModel()
			{
				Count = m.Count,
				Currency = m.CashType.CurrencyCode,
				Value = m.CashType.Value,
				Variant = m.CashType.Variant
			});
		}

		public DeviceTransactionStatus TransactionStatus
		{
			get
			{
				return _transactionStatus;
			}
		}
		/// <summary>
		/// Sets Ready directly, without touching the device or any running session.
		/// </summary>
		public void ResetTransactionStatus()
		{
			_transactionStatus = DeviceTransactionStatus.Ready;
		}

		public Action<ICashRecyclerResponse> OnResponse { get; set; }

		/// <summary>
		/// Empties each recycler in turn, allowing up to _bnrEmptyTimeoutMS for each. After a
		/// non-Ok result it still reads CashOrder from that operation, counting 0 if there is none.
		/// MaxCount is fixed at 60 for every unit.
		/// </summary>
		public List<MoneyModel> Empty(bool toFloat)
		{
			List<LogicalCashUnit> resultList = _bnrBase.CashUnit.LogicalCashUnits.Where(l => l.CuKind == CashUnitKind.Recycler).ToList();
			List<MoneyModel> moneymodel = new List<MoneyModel>();
			foreach (LogicalCashUnit cash in resultList)
			{
				Logger?.LogInformation($"[Bnr main module] Emptying {cash.PhysicalName}, {cash.Count}");
				int identificationId = _bnrBase.Empty(cash.PhysicalName, toFloat: toFloat);
				BNROperation bnrOperation = WaitOperationComplete(identificationId, _bnrEmptyTimeoutMS);
				if (bnrOperation.Result != BnrXfsErrorCode.Ok)
				{
					Logger?.LogError("[Bnr main module] Error during empting cash recycler " + cash.PhysicalName);
				}
				// Sums the note counts in the returned order, so items with counts 3 and 2 give 5.
				// A missing CashOrder counts as 0.
				int cashCount = bnrOperation.CashOrder?.Denomination.Items.Sum(i => i.Count) ?? 0;
				moneymodel.Add(new MoneyModel
				{
					Count = cashCount,
					Denomination = String.Join("", cash.CashType.Value, cash.CashType.CurrencyCode, cash.CashType.Variant),
					Value = cash.CashType.Value,
					MaxCount = 60,
					MoneyType = Entities.Enums.MoneyType.Banknote
				});
			}
			return moneymodel;
		}

		/// <summary>
		/// Builds one model per cashbox unit with MaxCount 1600. Denomination joins value, currency
		/// and variant with no separator and does not divide by _multiplier.
		/// </summary>
		public List<MoneyModel> GetCashboxContent()
		{
			IEnumerable<LogicalCashUnit> cashboxUnits = _bnrBase.CashUnit.LogicalCashUnits.Where(l => l.CuKind == CashUnitKind.CashBox);
			return cashboxUnits.Select(c => new MoneyModel
			{
				Count = c.Count,
				Denomination = String.Join("", c.CashType.Value, c.CashType.CurrencyCode, c.CashType.Variant),
				Value = c.CashType.Value,
				MaxCount = 1600,
				MoneyType = Entities.Enums.MoneyType.Banknote
			}).ToList();
		}

		/// <summary>
		/// Unlike GetCashboxContent, Denomination divides by _multiplier and uses a space, so 20000
		/// in UAH reads "200 UAH", and MaxCount is 600.
		/// </summary>
		public List<MoneyModel> GetCashboxMoneyModels()
		{
			IEnumerable<LogicalCashUnit> cashbox = _bnrBase.CashUnit.LogicalCashUnits.Where(l => l.CuKind == CashUnitKind.CashBox);
			return cashbox.Select(unit => new MoneyModel
			{
				Count = unit.Count,
				Denomination = String.Join(" ", unit.CashType.Value / _multiplier, unit.CashType.CurrencyCode),
				MaxCount = 600,
				Value = unit.CashType.Value,
				MoneyType = Entities.Enums.MoneyType.Banknote
			}).ToList();
		}

		/// <summary>
		/// Greedy change over the recycler denominations, largest first. It does not check how many
		/// notes each unit holds. With values 5000, 2000 and 1000 and an amount of 7500: one 5000
		/// leaves 2500, one 2000 leaves 500, and 1000 does not fit, so the result is 7000. If the
		/// cash units cannot be read, the result is 0.
		/// </summary>
		public int GetChange(int amount)
		{
			int paymentAmount = amount;
			var list = (GetPayoutInfo() ?? Enumerable.Empty<BnrCashModel>()).OrderByDescending(p => p.Value);
			foreach (var item in list)
			{
				int noteCount = paymentAmount / item.Value;
				if (noteCount <= 0) continue;
				paymentAmount -= item.Value * noteCount;
			}
			return amount - paymentAmount;
		}

		/// <summary>
		/// Closes the device and reinitializes it, falling back to a USB reset once. It throws
		/// DeviceTransportException if both attempts fail, and returns true on every path that
		/// does not throw.
		/// </summary>
		public bool TryRecoverDevice()
		{
			_bnrBase.Close();
			Logger?.LogWarning("[Bnr main module] Trying to reinitialize device.");
			bool initializationResult = Init();
			Logger?.LogWarning($"[Bnr main module] Device reinitialization status : {initializationResult}.");
			if (!initializationResult)
			{
				bool usbRecoveryResult = UsbErrorRecovery();
				if (!usbRecoveryResult)
					throw new DeviceTransportException("Bnr device recovery failed");
			}
			return true;
		}

		/// <summary>
		/// Resets and closes the USB device, waits 1 s and runs Init again. Init's exceptions pass
		/// through to TryRecoverDevice.
		/// </summary>
		private bool UsbErrorRecovery()
		{
			Logger?.LogWarning("[Bnr main module] Usb device reset.");
			_bnrBase.ResetUsbDevice();
			Logger?.LogWarning("[Bnr main module] Closing usb device.");
			_bnrBase.Close();
			Thread.Sleep(1000);
			Logger?.LogWarning("[Bnr main module] Trying to reinitialize device.");
			return Init();
		}

		/// <summary>
		/// Opens and resets the device, then polls every 200 ms while the status is UsbOffline, at
		/// most 150 times, about 30 s. It returns true only if the status is UsbReady afterwards;
		/// any exception gives false.
		/// </summary>
		public bool TestDevice()
		{
			try
			{
				_bnrBase.Open();
				_bnrBase.Reset();
				_bnrBase.GetDeviceInfo();
				int counter = 0;
				while (counter < 150 && _bnrBase.Status.DeviceStatus == DeviceStatus.UsbOffline)
				{
					if (counter == 0)
						_logger?.LogError("[TestDevice] Device offline");
					Console.WriteLine($"[Test device] Status: {_bnrBase.Status.DeviceStatus}");
					++counter;
					Task.Delay(200).Wait();
				}
				_logger?.LogInformation($"[BNR] Reset finished. Device status: {_bnrBase.Status.DeviceStatus}");
				return _bnrBase.Status.DeviceStatus == DeviceStatus.UsbReady;
			}

			catch (Exception ex)
			{
				Logger?.LogError(ex, "[Bnr main module] " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// When a transaction is running, it pauses 1.5 s once before reading the units, without
		/// checking again. The Where is deferred and filters when enumerated.
		/// </summary>
		private IEnumerable<LogicalCashUnit> GetRecycleUnits()
		{
			if (_bnrBase.TransactionStatus.CurrentTransaction != TransactionType.None)
				Thread.Sleep(1500);
			return _bnrBase.CashUnit.LogicalCashUnits.Where(l => l.CuKind == CashUnitKind.Recycler);
		}

		private IEnumerable<LogicalCashUnit> GetCashBoxUnits()
		{
			return _bnrBase.CashUnit.LogicalCashUnits.Where(l => l.CuKind == CashUnitKind.CashBox);
		}

		/// <summary>
		/// Recycler units take MaxCount from the physical unit's Full threshold. With useLoader
		/// true, a Loader entry is added whose count comes from RequestLoaderContent and whose
		/// Value and MaxCount are fixed.
		/// </summary>
		public IEnumerable<MoneyModel> GetPayoutInfoMoneyModel(bool useLoader)
		{
			var recycleUnits = GetRecycleUnits();
			var res = recycleUnits.Select(unit => new MoneyModel
			{
				Count = unit.Count,
				Denomination = String.Join(" ", unit.CashType.Value / _multiplier, unit.CashType.CurrencyCode),
				MaxCount = unit.PhysicalCashUnit.Threshold.Full,
				MoneyType = Entities.Enums.MoneyType.Banknote,
				Value = unit.CashType.Value
			}).ToList();

			if (useLoader)
				res.Add(new MoneyModel
				{
					Count = RequestLoaderContent(),
					Denomination = "Loader",
					MaxCount = 100,
					MoneyType = Entities.Enums.MoneyType.Banknote,
					Value = 5000
				});
			return res;
		}

		/// <summary>
		/// Returns the count of the first Loader unit, or 0 when none is configured.
		/// </summary>
		public int RequestLoaderContent()
		{
			LogicalCashUnit loaderUnit = _bnrBase.CashUnit.LogicalCashUnits.FirstOrDefault(u => u.CuKind == CashUnitKind.Loader);
			if (loaderUnit != null)
			{
				return loaderUnit.Count;
			}
			else
				return 0;
		}

		/// <summary>
		/// Picks the first recycler whose value equals moneyModel.Value, and returns null with a
		/// warning when none matches.
		/// </summary>
		public MoneyModel EmptyRecycler(MoneyModel moneyModel, bool toFloat)
		{
			LogicalCashUnit recycler = GetRecycleUnits().FirstOrDefault(u => u.CashType.Value == moneyModel.Value);
			if (recycler != null)
				return EmptyRecycler(recycler, toFloat);
			else
			{
				Logger?.LogWarning("[Bnr main module] Recycler with such cash type does not exist");
				return null;
			}
		}

		/// <summary>
		/// Uses the same lookup as the toFloat overload, but always empties with toFloat true.
		/// </summary>
		public MoneyModel EmptyRecycler(MoneyModel moneyModel, int floatLevel)
		{
			LogicalCashUnit recycler = GetRecycleUnits().FirstOrDefault(u => u.CashType.Value == moneyModel.Value);
			if (recycler != null)
				return EmptyRecycler(recycler, true);
			else
			{
				Logger?.LogWarning("[Bnr main module] Recycler with such cash type does not exist");
				return null;
			}
		}

		/// <summary>
		/// Empties each recycler in turn; the per-unit results are discarded.
		/// </summary>
		public void EmptyRecycler(bool toFloat)
		{
			IEnumerable<LogicalCashUnit> recyclerList = GetRecycleUnits();
			foreach (LogicalCashUnit recycler in recyclerList)
			{
				EmptyRecycler(recycler, toFloat);
			}
		}

		/// <summary>
		/// Waits up to 60 s per unit, far less than the limit in Empty, and returns null on any
		/// non-Ok result. On Ok, CashOrder must be present, since its item counts are summed into
		/// Count.
		/// </summary>
		public MoneyModel EmptyRecycler(LogicalCashUnit recycler, bool toFloat)
		{
			int identificationId = _bnrBase.Empty(recycler.PhysicalName, toFloat: toFloat);
			BNROperation bnrOperation = WaitOperationComplete(identificationId, _bnrDefaultCashInOperationTimeOutInMS);
			if (bnrOperation.Result != BnrXfsErrorCode.Ok)
			{
				Logger?.LogError("[Bnr main module] Error during empting recycler " + recycler.PhysicalName);
				return null;
			}
			int cashCount = bnrOperation.CashOrder.Denomination.Items.Sum(i => i.Count);
			return new MoneyModel
			{
				Count = cashCount,
				Denomination = String.Join("", recycler.CashType.Value, recycler.CashType.CurrencyCode, recycler.CashType.Variant),
				Value = recycler.CashType.Value,
				MaxCount = 60,
				MoneyType = Entities.Enums.MoneyType.Banknote
			};
		}

		/// <summary>
		/// Builds "[ProjectName] functionName - message.", so with the default ProjectName, Close
		/// logs under "[Bnr main module] Close - ...".
		/// </summary>
		private void LogInformation(string message, string functionName = "")
		{
			Logger?.LogInformation($"[{ProjectName}] {functionName} - {message}.");
		}
	}
}
