/*
 * Wraps one Bnr device object from the Mei.Bnr library, forwarding cash-handling commands to it
 * and exposing its status snapshots through properties that log each read. The constructor
 * attaches handlers to static Bnr events. Completed operations are packed into BNROperation
 * objects and passed to OnOperationCompletedEvent. Before that, their result codes are mapped to
 * DeviceError reports sent through OnError or OnIncorrectState. Status changes that signal trouble
 * also raise OnError. Several commands retry recursively after calling Cancel when the library's
 * exception message contains "Xfs error Illegal".
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mei.Bnr;
using Mei.Bnr.CashUnit;
using Mei.Bnr.Module.Cashbox;
using Mint.Hardware.CashRecycler.CpiBNR.BNRMainModule.Models;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Status = Mei.Bnr.Status;

namespace Mint.Hardware.CashRecycler.CpiBNR.BNRMainModule
{
    public class BNRBase
    {
        /// <summary>
        /// Created in the constructor and used by every command and status property below.
        /// </summary>
        private Bnr _bnr;
        /// <summary>
        /// Passed unchanged to every Denominate and Dispense call, so all payouts use the mix
        /// chosen at construction.
        /// </summary>
        private ChangeAlgorithm _dispenseAlgorithm;

        /// <summary>
        /// Passed with each Denominate and Dispense request; it defaults to "UAH" unless the
        /// constructor is given another code.
        /// </summary>
        private string _currencyCode;
        /// <summary>
        /// When null or empty, Open uses the library's default Open; otherwise it opens the device
        /// with this serial number.
        /// </summary>
        private string _deviceSerialNr;

        /// <summary>
        /// Receives DeviceError reports for status problems, failed Open calls and most failing
        /// result codes.
        /// </summary>
        public Action<DeviceError> OnError { get; set; }
        /// <summary>
        /// Receives the result codes that OperationCompletedResult treats as state conflicts rather
        /// than faults, such as Busy, EscrowEmpty or TooManyItems.
        /// </summary>
        public Action<DeviceError> OnIncorrectState { get; set; }
        /// <summary>
        /// Raised once per completed device operation, after any error callback for that
        /// operation's result code has already run.
        /// </summary>
        public Action<BNROperation> OnOperationCompletedEvent { get; set; }

        /// <summary>
        /// Returns null when _bnr or its Status is null; each read writes a log line first.
        /// </summary>
        public DeviceStatus? DeviceStatus
        {
            get
            {
                logger?.LogInformation("[BnrBase] Getting device status");
                return _bnr?.Status?.DeviceStatus;
            }
        }

        /// <summary>
        /// Gives the full library status object, of which DeviceStatus above is one field.
        /// </summary>
        public Status Status {
            get
            {
                logger?.LogInformation("[BnrBase] Getting status");
                return this._bnr?.Status;
            }
        }
        /// <summary>
        /// Each read logs and then returns the library's transaction snapshot, or null if no device
        /// object exists.
        /// </summary>
        public TransactionStatus TransactionStatus
        {
            get
            {
                logger?.LogInformation("[BnrBase] Getting transaction status");
                return _bnr?.TransactionStatus;
            }
        }

        /// <summary>
        /// Uses the fully qualified library type because a CashUnit property with the same name is
        /// declared on this class.
        /// </summary>
        public Mei.Bnr.CashUnit.CashUnit CashUnit
        {
            get
            {
                logger?.LogInformation("[BnrBase] Getting CashUnit info");
                return _bnr?.CashUnit;
            }
        }
        
        public Cashbox Cashbox
        {
            get
            {
                logger?.LogInformation("[BnrBase] Getting Cashbox info");
                return _bnr?.Cashbox;
            }
        }

        /// <summary>
        /// Reading this property logs once, then forwards the library's overview unchanged.
        /// </summary>
        public SystemStatusOverview SystemStatusOverview
        {
            get
            {
                logger?.LogInformation("[BnrBase] Getting system status overview");
                return _bnr?.SystemStatusOverview;
            }
        }

        /// <summary>
        /// Settable after construction. Every call site uses ?., so a null logger only disables
        /// logging.
        /// </summary>
        public ILogger logger { get; set; }

        /// <summary>
        /// A null dispenseAlgorithm falls back to the CashBox member. The enum value is then cast
        /// to the library's ChangeAlgorithm by its numeric value, so both enums must keep matching
        /// numbers.
        /// </summary>
        public BNRBase(BNRMainModuleDispeseAlgorythm? dispenseAlgorithm, string deviceSerialNr = null, string currencyCode = "UAH")
        {
            logger?.LogInformation("[Bnr main module] Constructor");
            // These events are static on the Bnr type, so the handlers are attached before the
            // device object exists. Every BNRBase built this way receives every event.
            Bnr.OperationCompletedEvent += Bnr_OperationCompletedEvent;
            Bnr.StatusOccuredEvent += Bnr_StatusOccuredEvent;
            Bnr.IntermediateOccuredEvent += BnrOnIntermediateOccuredEvent;
            _bnr = new Bnr();
            _dispenseAlgorithm = (ChangeAlgorithm)(dispenseAlgorithm ?? BNRMainModuleDispeseAlgorythm.CashBox);
            this._currencyCode = currencyCode;
            this._deviceSerialNr = deviceSerialNr;
        }

        /// <summary>
        /// Stamped on every DeviceError this class raises.
        /// </summary>
        private DeviceType _deviceType = DeviceType.CashRecycler;

        /// <summary>
        /// Intermediate events are accepted and ignored.
        /// </summary>
        private void BnrOnIntermediateOccuredEvent(int identificationid, OperationId operationid, Mei.Bnr.IntermediateEvents result, object data)
        {
        }

        /// <summary>
        /// Maps library status notifications to DeviceError reports. Every notification, including
        /// kinds without a case, ends in the warning log after the switch.
        /// </summary>
        private void Bnr_StatusOccuredEvent(StatusChanged status, BnrXfsErrorCode result, BnrXfsErrorCode extendedResult, object Data)
        {
            Mei.Bnr.CashUnit.CashUnit cUnit;
            switch (status)
            {
                // Data is read by its string form and parsed as a DeviceStatus name. If
                // Data.ToString() is "Ok", the result equals Mei.Bnr.DeviceStatus.Ok and no error
                // is raised.
                case StatusChanged.DeviceStatusChanged:
                    if (Data != null)
                    {
                        DeviceStatus deviceStatus;
                        // If parsing fails, deviceStatus keeps the enum's default value, and that
                        // default is what gets compared and written into the key.
                        Enum.TryParse(Data.ToString(), out deviceStatus);
                        if (deviceStatus != Mei.Bnr.DeviceStatus.Ok)
                        {
                            // The key carries the status name, so each distinct bad status
                            // produces a distinct key such as "bnr_device_status_changed_"
                            // followed by that name.
                            OnError?.Invoke(new DeviceError()
                            {
                                Description = "Bnr device status changed. Need test device.",
                                CreatedAt = DateTime.Now,
                                DeviceType = _deviceType,
                                ErrorType = ErrorType.Error,
                                Key = "bnr_device_status_changed_" + deviceStatus.ToString()
                            });
                        }
                    }
                    else
                    {
                        // With no data, the status cannot be checked, so a generic error without a
                        // status suffix is raised.
                        OnError?.Invoke(new DeviceError()
                        {
                            Description = "Bnr device status changed. Need test device.",
                            CreatedAt = DateTime.Now,
                            DeviceType = _deviceType,
                            ErrorType = ErrorType.Error,
                            Key = "bnr_device_status_changed"
                        });
                    }
                    break;

                // Both cases share one branch. Apart from the log line, this branch raises
                // nothing.
                case StatusChanged.BillTaken:
                case StatusChanged.CashAvailable:
                    logger?.LogInformation("[Bnr main module] Cash available or taken");
                    if (Data != null)
                    {
                        var cashOrder = (XfsCashOrder)Data;
                    }
                    break;

                // Data is expected to be the library CashUnit. A different type makes this cast
                // throw inside the event handler.
                case StatusChanged.CashUnitChanged:
                    cUnit = (Mei.Bnr.CashUnit.CashUnit)Data;
                    // These three warnings log the first physical unit, the first logical unit and
                    // the transport count as indented JSON.
                    logger?.LogWarning("[Bnr main module] Bnr cash unit configuration changed: " + JsonConvert.SerializeObject(cUnit?.PhysicalCashUnits?.FirstOrDefault(), Formatting.Indented));
                    logger?.LogWarning("[Bnr main module] Bnr cash unit configuration changed: " + JsonConvert.SerializeObject(cUnit?.LogicalCashUnits?.FirstOrDefault(), Formatting.Indented));
                    logger?.LogWarning("[Bnr main module] Bnr cash unit configuration changed: " + JsonConvert.SerializeObject(cUnit?.TransportCount, Formatting.Indented));

                    // Only the first physical unit is checked. If the list is empty, unit is null,
                    // so unit?.Status is null, the comparison is true, and an error with key
                    // "bnr__" is raised.
                    if (cUnit.PhysicalCashUnits.FirstOrDefault() is var unit && unit?.Status != PhysicalCashUnitStatus.Ok)
                    {
                        OnError?.Invoke(new DeviceError()
                        {
                            Description = "Bnr cash unit configuration changed: " + unit?.Name,
                            CreatedAt = DateTime.Now,
                            DeviceType = _deviceType,
                            ErrorType = ErrorType.Error,
                            Key = "bnr_" + unit?.Name + "_" + unit?.Status.ToString()
                        });
                    }
                    break;

                // Any non-null module data raises the same generic key used for a device status
                // change with no data.
                case StatusChanged.MaintenanceStatusChanged:
                    logger?.LogInformation("[Bnr main module] MaintenanceStatusChanged. There are some modules that need checking");
                    if (Data != null)
                    {
                        var modules = (Mei.Bnr.Module.Module[])Data;
                        OnError?.Invoke(new DeviceError()
                        {
                            Description = "Bnr device status changed. Need test device.",
                            CreatedAt = DateTime.Now,
                            DeviceType = _deviceType,
                            ErrorType = ErrorType.Error,
                            Key = "bnr_device_status_changed"
                        });
                    }
                    break;
            }
            // Logged for every status kind, including those without a case above.
            logger?.LogWarning("[Bnr main module] Status changed: " + status.ToString() + ". Result : " + result.ToString());
        }

        /// <summary>
        /// Builds one BNROperation per completion. It reports the result code first, then notifies
        /// the subscriber with the operation.
        /// </summary>
        private void Bnr_OperationCompletedEvent(int identificationId, OperationId operationId, BnrXfsErrorCode result, BnrXfsErrorCode extendedResult, object data)
        {
            var op = new BNROperation()
            {
                OperationId = operationId,
                Result = result,
                ExtendedResult = extendedResult,
                IdentificationId = identificationId,
                Data = data
            };
            logger?.LogWarning($"[Bnr main module] operation result : {identificationId}, {operationId.ToString()}, {result.ToString()}");
            // Runs before OnOperationCompletedEvent, so a subscriber to both sees the error
            // callback for this result before the operation itself.
            OperationCompletedResult(result);

            op.OperationId = operationId;
            // Only a XfsCashOrder payload fills CashOrder. Any other payload type is caught and
            // logged, leaving CashOrder unset while Data still holds the raw object.
            try
            {
                if (op.Data != null)
                    op.CashOrder = (XfsCashOrder)op.Data;
            }
            catch (InvalidCastException ex)
            {
                logger?.LogError(ex, "[Bnr base] Error during casting CashOrder object : " + ex.Message);
            }

            // Each operation kind only writes a log line here; unknown kinds get a warning, and
            // every kind still reaches the callback below.
            switch (operationId)
            {
                case OperationId.Reset:
                    logger?.LogWarning("operationCompleteOccured on a reset ");
                    break;
                case OperationId.CashIn:
                    logger?.LogInformation("operationCompleteOccured on a cashIn ");
                    break;
                case OperationId.CashInStart:
                    logger?.LogInformation("operationCompleteOccured on a cashInStart");
                    break;
                case OperationId.CashInEnd:
                    logger?.LogInformation("operationCompleteOccured on a cashInEnd ");
                    break;
                case OperationId.CashInRollback:
                    logger?.LogInformation("operationCompleteOccured on a CashinRollBack ");
                    break;
                case OperationId.Denominate:
                    logger?.LogInformation("operationCompleteOccured on a denominate ");
                    break;
                case OperationId.Dispense:
                    logger?.LogInformation("operationCompleteOccured on a dispense ");
                    break;
                case OperationId.Present:
                    logger?.LogInformation("operationCompleteOccured on a present ");
                    break;
                case OperationId.Empty:
                    logger?.LogInformation("[Bnr main module] operationCompleteOccured on a empty");
                    break;
                default:
                    logger?.LogWarning("Unexpected OperationCompleteOccured ");
                    break;
            }
            // Invoked even when the result code was a failure, so subscribers must check Result
            // themselves.
            OnOperationCompletedEvent?.Invoke(op);
        }

        /// <summary>
        /// Translates a completion result code into at most one callback. Success returns quietly,
        /// and codes without a case produce nothing. The ErrorType chosen depends on the code.
        /// </summary>
        private void OperationCompletedResult(BnrXfsErrorCode result)
        {

            switch (result)
            {
                case BnrXfsErrorCode.Success:
                    return;
                // State-type conflicts like this one go to OnIncorrectState rather than OnError.
                case BnrXfsErrorCode.NotUsed:
                    logger?.LogWarning("Field not used.");
                    OnIncorrectState?.Invoke(new DeviceError()
                    {
                        Description = "Field not used.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_field_not_used"
                    });
                    break;
                // Reported through OnError, though with ErrorType Warning.
                case BnrXfsErrorCode.Illegal:
                    logger?.LogWarning("Illegal request. Due to its current state, the BNR cannot accept this request.");
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "Illegal request. Due to its current state, the BNR cannot accept this request.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_illegal_request"
                    });
                    break;
                // One of two codes here marked HardwareError; the other is HardwareError itself.
                case BnrXfsErrorCode.CashUnitFull:
                    logger?.LogWarning("A failure occurred during bills move, due to an unexpected error or a bill jam.");
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "A failure occurred during bills move, due to an unexpected error or a bill jam.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.HardwareError,
                        Key = "bnr_operation_cash_device_error"
                    });
                    break;
                // Treated as a state conflict and sent to OnIncorrectState with key
                // "bnr_operation_cancelled".
                case BnrXfsErrorCode.CashInActive:
                    logger?.LogWarning("The command has been interrupted.");
                    OnIncorrectState?.Invoke(new DeviceError()
                    {
                        Description = "The command has been interrupted.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_operation_cancelled"
                    });
                    break;
                // Sent to OnIncorrectState.
                case BnrXfsErrorCode.EscrowEmpty:
                    logger?.LogWarning("No bills were rolled back because escrow is empty.");
                    OnIncorrectState?.Invoke(new DeviceError()
                    {
                        Description = "No bills were rolled back because escrow is empty.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_operation_no_bills"
                    });
                    break;
                // The callback runs before the log line in this case, unlike most cases.
                case BnrXfsErrorCode.Failure:
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "The command failed because the bundler module became full, due to bad positionning of bills on it.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_operation_cash_unit_failed"
                    });
                    logger?.LogWarning("The command failed because the bundler module became full, due to bad positionning of bills on it.");
                    break;
                // Sent to OnIncorrectState.
                case BnrXfsErrorCode.TooManyItems:
                    logger?.LogWarning("The request would require too many bills to be dispensed.");
                    OnIncorrectState?.Invoke(new DeviceError()
                    {
                        Description = "The request would require too many bills to be dispensed.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_dispense_too_many_bills"
                    });
                    break;
                // The only case tagged ErrorType.UserError, and it logs at error level after the
                // callback.
                case BnrXfsErrorCode.UserError:
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "A person has stopped the device operation. i.e. manipulating the outlet flap or inserting a bill at the inlet when it is not expected.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.UserError,
                        Key = "bnr_user_error"
                    });
                    logger?.LogError("A person has stopped the device operation. i.e. manipulating the outlet flap or inserting a bill at the inlet when it is not expected.");
                    break;
                // Sent to OnError with a Warning type.
                case BnrXfsErrorCode.CashInStarted:
                    logger?.LogWarning("The device has already issued a cashInStart command.");
                    OnError?.Invoke( new DeviceError()
                    {
                        Description = "The device has already issued a cashInStart command.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_cash_in_active_error"
                    });
                    break;
                // Each case from here through NoDeviceActive goes to OnError tagged as Warning,
                // each with its own key.
                case BnrXfsErrorCode.CassetteInvalid:
                    logger?.LogWarning("Invalid cash unit ID.");
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "Invalid cash unit ID.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_invalid_cash_unit"
                    });
                    break;
                case BnrXfsErrorCode.InvalidCurrency:
                    logger?.LogWarning("Currency is not configured in the BNR.");
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "Currency is not configured in the BNR.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_invalid_currency"
                    });
                    break;
                case BnrXfsErrorCode.InvalidMix:
                    logger?.LogWarning("The number refers to a defined and reserved mix algorithm.");
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "The number refers to a defined and reserved mix algorithm.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_invalid_mix_number"
                    });
                    break;
                case BnrXfsErrorCode.NotDispensable:
                    logger?.LogWarning("The amount is not dispensable.");
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "The amount is not dispensable.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_amount_is_not_dispensable"
                    });
                    break;
                case BnrXfsErrorCode.NoCashDetected:
                    logger?.LogWarning("The device has not issued a cashInStart command.");
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "The device has not issued a cashInStart command.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_no_cash_in_started"
                    });
                    break;
                case BnrXfsErrorCode.NoDeviceActive:
                    logger?.LogWarning("The module is not connected to the BNR.");
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "The module is not connected to the BNR.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_no_hardware"
                    });
                    break;
                // Sent to OnIncorrectState.
                case BnrXfsErrorCode.NoExist:
                    logger?.LogWarning("The requested item (reports or other data) does not exit.");
                    OnIncorrectState?.Invoke(new DeviceError()
                    {
                        Description = "The requested item (reports or other data) does not exit.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_requested_item_no_exist"
                    });
                    break;
                // Tagged HardwareError and sent to OnError.
                case BnrXfsErrorCode.HardwareError:
                    logger?.LogWarning("The operation failed.");
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "The operation failed.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.HardwareError,
                        Key = "bnr_operation_failed"
                    });
                    break;
                // Sent to OnIncorrectState.
                case BnrXfsErrorCode.Busy:
                    logger?.LogWarning("The BNR is busy (moving or about to move bill).");
                    OnIncorrectState?.Invoke(new DeviceError()
                    {
                        Description = "The BNR is busy (moving or about to move bill).",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_device_busy"
                    });
                    break;
                // This case writes no log line and only invokes OnIncorrectState.
                case BnrXfsErrorCode.InvalidData:
                    OnIncorrectState?.Invoke(new DeviceError()
                    {
                        Description = "One of the parameters given was invalid.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_operation_parameter_invalid"
                    });
                    break;
                // The last two cases go to OnError tagged as Warning.
                case BnrXfsErrorCode.ParameterNotSupported:
                    logger?.LogWarning("The operation is not supported by this firmware.");
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "The operation is not supported by this firmware.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_operation_not_supported"
                    });
                    break;
                case BnrXfsErrorCode.Corrupted:
                    logger?.LogWarning("Bad CRC file.");
                    OnError?.Invoke(new DeviceError()
                    {
                        Description = "Bad CRC file.",
                        DeviceType = _deviceType,
                        ErrorType = ErrorType.Warning,
                        Key = "bnr_firmware_error"
                    });
                    break;
            }
        }

        /// <summary>
        /// Returns true once the chosen open call returns. USB and API exceptions are turned into
        /// an OnError report and false. Any other exception type propagates to the caller.
        /// </summary>
        public bool Open()
        {
            try
            {
                // An empty or null serial number selects the library's default device.
                if (string.IsNullOrEmpty(_deviceSerialNr))
                {
                    logger?.LogInformation("[BNR main module] Using default serial port for device");
                    this._bnr.Open();
                    logger?.LogInformation("[BNR main module] Device connection opened.");
                }
                else
                {
                    logger?.LogInformation("[BNR main module] Using " + _deviceSerialNr + " as device port");
                    this._bnr.OpenWithSerialNr(_deviceSerialNr);
                }
                return true;
            }
            catch (BnrUsbException ex)
            {
                // Only the USB branch logs; the API-exception branch below reports through OnError
                // alone.
                logger?.LogError("[bnr main module] Init - BnrUsbException during initialization.");
                logger?.LogError(ex, ex.Message);
                OnError?.Invoke(new DeviceError
                {
                    CreatedAt = DateTime.Now,
                    Description = "Bnr device initialization error. Bnr usb exception. " + ex.Message,
                    DeviceType = _deviceType,
                    ErrorType = ErrorType.Error,
                    Key = "bnr_usb_exception"
                });
                return false;
            }
            catch (Mei.Bnr.BnrApiException ex)
            {
                OnError?.Invoke(new DeviceError
                {
                    CreatedAt = DateTime.Now,
                    Description = "Bnr device initialization error. Bnr api exception. " + ex.Message,
                    DeviceType = _deviceType,
                    ErrorType = ErrorType.Error,
                    Key = "bnr_api_exception"
                });
                return false;
            }
        }

        /// <summary>
        /// Closes the library connection. The event handlers attached in the constructor stay
        /// attached.
        /// </summary>
        public void Close()
        {
            logger?.LogInformation("[Bnr base] Close operation stated");
            _bnr.Close();
        }

        /// <summary>
        /// An "Xfs error Illegal" failure triggers Cancel and then a retry, at most three times;
        /// if the device keeps refusing, the last exception is rethrown.
        /// </summary>
        public int Retract(int retries = 3)
        {
            // With the default retries of 3, a persistently Illegal device is tried four times:
            // the first attempt plus three recursive retries at 2, 1 and 0. The call with 0 then
            // rethrows.
            try
            {
                logger?.LogInformation("[Bnr base] Retract operation stated");
                return _bnr.Retract();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Xfs error Illegal") && retries > 0)
                {
                    logger?.LogError(ex.Message);
                    // If Cancel itself throws, that exception leaves this catch block and the
                    // retry does not happen.
                    Cancel();
                    return Retract(retries - 1);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Same Cancel-and-retry rule as Retract, with the same limit.
        /// </summary>
        public int Reject(int retries = 3)
        {
            // Each failed attempt matching the message calls Cancel and then recurses with one
            // fewer retry.
            try
            {
                logger?.LogInformation("[Bnr base] Reject operation stated");
                return _bnr.Reject();
            }
            catch (Exception ex)
            {
                // Messages are matched by substring, so any other failure rethrows on the first
                // attempt.
                if (ex.Message.Contains("Xfs error Illegal") && retries > 0)
                {
                    logger?.LogError(ex.Message);
                    Cancel();
                    return Reject(retries - 1);
                }
                else
                {
                    throw;
                }
            }
        }

        public void Cancel()
        {
            logger?.LogInformation("[Bnr base] Cancel operation stated");
            _bnr.Cancel();
        }

        /// <summary>
        /// Same Cancel-and-retry rule; a Reset that keeps failing as Illegal is retried at most
        /// three times.
        /// </summary>
        public int Reset(int retries = 3)
        {
            // Failed attempts repeat the Cancel-and-recurse loop; the recursion's return value
            // becomes this call's result.
            try
            {
                logger?.LogInformation("[Bnr base] Reset operation stated");
                return _bnr.Reset();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Xfs error Illegal") && retries > 0)
                {
                    logger?.LogError(ex.Message);
                    Cancel();
                    return Reset(retries - 1);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Uses the same message check and Cancel-then-recurse loop as Retract. It returns nothing,
        /// so success is only known by no exception escaping.
        /// </summary>
        public void ResetUsbDevice(int retries = 3)
        {
            try
            {
                logger?.LogInformation("[Bnr base] ResetUsbDevice operation stated");
                _bnr.ResetUsbDevice();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Xfs error Illegal") && retries > 0)
                {
                    logger?.LogError(ex.Message);
                    Cancel();
                    // The recursive call's outcome is this call's outcome. Its own exception
                    // propagates out of this catch block.
                    ResetUsbDevice(retries - 1);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Forwards directly with no retry or exception handling.
        /// </summary>
        public void KillUsbAndReload()
        {
            logger?.LogInformation("[Bnr base] KillUsbAndReload operation stated");
            _bnr.KillUsbAndReload();
        }

        /// <summary>
        /// No retry here. Empty below calls this when the device reports an active cash-in.
        /// </summary>
        public int CashInEnd()
        {
            logger?.LogInformation("[Bnr base] CashInEnd operation stated");
            return _bnr.CashInEnd();
        }

        /// <summary>
        /// Forwards directly; its int result comes straight from the library.
        /// </summary>
        public int CashIn()
        {
            logger?.LogInformation("[Bnr base] CashIn operation stated");
            return _bnr.CashIn();
        }

        /// <summary>
        /// Every attempt, retries included, first blocks the calling thread for one second. Four
        /// failing attempts therefore spend at least four seconds asleep.
        /// </summary>
        public int CashInStart(int retries = 3)
        {
            try
            {
                Thread.Sleep(1000);
                logger?.LogInformation("[Bnr base] CashInStart operation stated");
                return _bnr.CashInStart();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Xfs error Illegal") && retries > 0)
                {
                    logger?.LogError(ex.Message);
                    Cancel();
                    return CashInStart(retries - 1);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The parameter order is swapped on the way to the library: unit name first, then the
        /// value. The name defaults to "LO1".
        /// </summary>
        public void SetLoaderCuContent(uint value, string pcuName = "LO1")
        {
            logger?.LogInformation("[Bnr base] SetLoaderCuContent operation stated");
            _bnr.SetLoaderCuContent(pcuName, value);
        }

        /// <summary>
        /// Passes the caller's configuration object straight to the library.
        /// </summary>
        public void UpdateCashUnit( Mei.Bnr.CashUnit.CashUnit cashUnitConfig)
        {
            logger?.LogInformation("[Bnr base] UpdateCashUnit operation stated");
            _bnr.UpdateCashUnit(cashUnitConfig);
        }

        /// <summary>
        /// Uses the currency and mix algorithm fixed at construction; only the amount varies per
        /// call.
        /// </summary>
        public int Denominate(int amount)
        {
            logger?.LogInformation("[Bnr base] Denominate operation stated");
            return _bnr.Denominate(amount, _currencyCode, _dispenseAlgorithm);
        }

        /// <summary>
        /// Same currency and algorithm as Denominate.
        /// </summary>
        public int Dispense(int amount)
        {
            logger?.LogInformation("[Bnr base] Dispense operation stated");
            return _bnr.Dispense(amount, _currencyCode, _dispenseAlgorithm);
        }

        /// <summary>
        /// Forwards directly with no retry.
        /// </summary>
        public int Present()
        {
            logger?.LogInformation("[Bnr base] Present operation stated");
            return _bnr.Present();
        }

        /// <summary>
        /// Forwards directly with no retry.
        /// </summary>
        public int CashInRollback()
        {
            logger?.LogInformation("[Bnr base] CashInRollback operation stated");
            return _bnr.CashInRollback();
        }

        /// <summary>
        /// Forwards directly with no retry.
        /// </summary>
        public void Reboot()
        {
            logger?.LogInformation("[Bnr base] Reboot operation stated");
            _bnr.Reboot();
        }

        /// <summary>
        /// The flag is passed through unchanged to the library call.
        /// </summary>
        public void ResetCashboxCuContent(bool resetDepositCounters)
        {
            logger?.LogInformation("[Bnr base] ResetCashboxCuContent operation stated");
            _bnr.ResetCashboxCuContent(resetDepositCounters);
        }

        /// <summary>
        /// Retries recursively, at most three times: a cash-in-active failure ends the cash-in
        /// first, any other message containing "xfs" in any case cancels, and anything else (or a
        /// failure after the last retry) is rethrown.
        /// </summary>
        public int Empty(string physicalName, bool toFloat, int retries = 3)
        {
            // Each failure logs the message and the whole device object serialized as JSON before
            // any recovery is chosen.
            try
            {
                logger?.LogInformation("[Bnr base] Empty operation stated");
                return _bnr.Empty(physicalName, toFloat);
            }
            catch (Exception ex)
            {
                logger?.LogError("[Bnr base] Empty error: " + ex.Message);
                logger?.LogInformation("[Bnr base] physicalName: " + physicalName + "; _bnr: " + JsonConvert.SerializeObject(this._bnr));
                // The retry count is checked before recovery, so the call with 0 retries rethrows
                // without calling CashInEnd or Cancel.
                if (retries <= 0)
                    throw;
                // The "CashInActive" match is case-sensitive and is tested first. A message
                // containing both texts ends the cash-in instead of cancelling.
                if (ex.Message.Contains("CashInActive"))
                    CashInEnd();
                else if (ex.Message.ToLower().Contains("xfs"))
                    _bnr.Cancel();
                else
                    throw;

                // Blocks the calling thread 500 ms before the next attempt. With the default 3
                // retries, failures add up to 1.5 seconds of waits.
                Task.Delay(500).Wait();
                return Empty(physicalName, toFloat, retries - 1);
            }
        }

        /// <summary>
        /// Builds a tab-indented multi-line summary. Any part that is null, such as a missing
        /// SystemConfiguration, appears as empty text after its label.
        /// </summary>
        public string GetDeviceInfo()
        {
            string info = "Cpi bnr:\n";
            info += $"\tStatus : {_bnr?.Status?.DeviceStatus}\n";
            info += $"\tTransaction status : {_bnr?.TransactionStatus?.CurrentTransaction}\n";
            info += $"\tDevice model : {_bnr?.SystemConfiguration?.BnrType}\n";
            info += $"\tCashbox Capacity: {_bnr?.SystemConfiguration?.CashboxCapacity}\n";
            info += $"\tDispenser status : {_bnr?.Status?.DispenserStatus}\n";
            return info;
        }

        /// <summary>
        /// Returns the same value as the DeviceStatus property but writes no log line.
        /// </summary>
        public DeviceStatus? GetStatus()
        {
            return _bnr?.Status?.DeviceStatus;
        }
    }
}
