// Stand-in for the BNR device's SDK (Mei.Bnr) that simulates one banknote recycler; not the vendor's code.
// This file: the data types, enums and exceptions the driver uses. Amounts are in minor units (5000 = 50.00).
using System;
using System.Collections.Generic;

namespace Mei.Bnr
{
    public delegate void OperationCompletedEventHandler(int identificationId, OperationId operationId, BnrXfsErrorCode result, BnrXfsErrorCode extendedResult, object data);
    public delegate void StatusOccuredEventHandler(StatusChanged status, BnrXfsErrorCode result, BnrXfsErrorCode extendedResult, object data);
    public delegate void IntermediateOccuredEventHandler(int identificationId, OperationId operationId, IntermediateEvents result, object data);

    /// <summary>The healthy state has three names (the driver checks UsbReady, Ok and the text "OnLine"); OnLine, declared first, prints.</summary>
    public enum DeviceStatus { OnLine = 1, UsbReady = 1, Ok = 1, NotReady = 2, SystemError = 3, UsbOffline = 4, DISPMECH_STATUS_ANOMALY_4 = 5 }
    public enum SafeDoorStatus { Closed, Open }
    public enum DispenserStatus { Ok }
    public enum TransactionType { None, CashIn, Rejecting }
    public enum OperationId { None, Reset, CashInStart, CashIn, CashInEnd, CashInRollback, Denominate, Dispense, Present, Empty, Retract, Reject }
    public enum StatusChanged { DeviceStatusChanged, BillTaken, CashAvailable, CashUnitChanged, MaintenanceStatusChanged }
    public enum IntermediateEvents { None }

    /// <summary>Shares its values with the driver's BNRMainModuleDispeseAlgorythm; the device accepts any value.</summary>
    public enum ChangeAlgorithm { MixAlgorithm = 6041, MinBills = 6044, OptimumChange = 6064, CashBox = 6065 }

    /// <summary>
    /// Synonyms share a value (B's names and M's names). With more than 32 names .NET finds the printed name by binary
    /// search, so within each pair the name that prints (M's: Ok, IllegalRequest, NoItems, ...) sits where it lands.
    /// </summary>
    public enum BnrXfsErrorCode
    {
        Success = 0, Ok = 0, Cancel = 1, NotUsed = 2, Illegal = 3, IllegalRequest = 3, Error = 4, CashUnitFull = 5,
        CashInActive = 6, EscrowEmpty = 7, NoItems = 7, Failure = 8, TooManyItems = 9, CashOutTooMany = 9,
        HardwareError = 10, UserError = 11, ActiveCashIn = 12, CashInStarted = 12, InvalidCashUnit = 13, CassetteInvalid = 13,
        InvalidCurrency = 14, InvalidMix = 15, NotDispensable = 16, NoCashDetected = 17, NoActiveCashIn = 17,
        NoHardware = 18, NoDeviceActive = 18, NotSupported = 19, NoExist = 20, OperationFailed = 21, Busy = 22,
        InvalidData = 23, UnsupportedCommand = 24, ParameterNotSupported = 24, CrcError = 25, Corrupted = 25,
        BNR_OPERATIONEXPIRED = 26,
    }

    public class Status
    {
        public DeviceStatus DeviceStatus { get; set; }
        public SafeDoorStatus SafeDoorStatus { get; set; }
        public DispenserStatus DispenserStatus { get; set; }
    }

    public class TransactionStatus
    {
        public TransactionType CurrentTransaction { get; set; }
        public bool CashAtBezel { get; set; }
        public OperationId CurrentOperation { get; set; }
    }

    public class SystemConfiguration
    {
        public string BnrType { get; set; }
        public int CashboxCapacity { get; set; }
    }

    public class XfsCurrency
    {
        public string CurrencyCode { get; set; }
    }

    public class XfsDenominationItem
    {
        public int Value { get; set; }
        public int Count { get; set; }
    }

    public class XfsDenomination
    {
        public int Amount { get; set; }
        public List<XfsDenominationItem> Items { get; set; } = new List<XfsDenominationItem>();
    }

    /// <summary>A set of notes: Amount is their total, Items one entry per note value.</summary>
    public class XfsCashOrder
    {
        public XfsDenomination Denomination { get; set; }
        public XfsCurrency Currency { get; set; }
    }

    public enum SystemErrorCode { Ok }
    public enum OperationalStatus { Ok }
    public enum BillTransportStatus { Ok, Stop, Jam, BillError, TransportError }
    public enum BillStorageStatus { Ok, Stuffed, Full }

    public class SystemStatus
    {
        public SystemErrorCode ErrorCode { get; set; }
        public OperationalStatus OperationalStatus { get; set; }
        public BillTransportStatus BillTransportStatus { get; set; }
    }

    public class SystemStatusOverview
    {
        public SystemStatus SystemStatus { get; set; }
        public List<Mei.Bnr.Module.StatusOverview> ModuleStatusOverviews { get; set; }
    }

    public class BnrApiException : Exception
    {
        public BnrApiException(string message) : base(message)
        {
        }
    }

    public class BnrUsbException : BnrApiException
    {
        public BnrUsbException(string message) : base(message)
        {
        }
    }

    /// <summary>The driver matches on the message text "Xfs error &lt;code&gt;".</summary>
    public class BnrXfsException : BnrApiException
    {
        public BnrXfsException(BnrXfsErrorCode errorCode) : base("Xfs error " + errorCode)
        {
            ErrorCode = errorCode;
        }

        public BnrXfsErrorCode ErrorCode { get; }
    }
}

namespace Mei.Bnr.CashUnit
{
    public enum CashUnitKind { CashBox, Recycler, Loader }
    public enum PhysicalCashUnitStatus { Ok }

    public class CashType
    {
        public int Value { get; set; }
        public string CurrencyCode { get; set; }
        public string Variant { get; set; }
    }

    public class Threshold
    {
        public int Full { get; set; }
    }

    public class PhysicalCashUnit
    {
        public int UnitId { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public bool Locked { get; set; }
        public PhysicalCashUnitStatus Status { get; set; }
        public Threshold Threshold { get; set; }
    }

    public class LogicalCashUnit
    {
        public int UnitId { get; set; }
        public CashType CashType { get; set; }
        public CashUnitKind CuKind { get; set; }
        public string PhysicalName { get; set; }
        public int Count { get; set; }
        public PhysicalCashUnit PhysicalCashUnit { get; set; }
    }

    public class CashUnit
    {
        public List<PhysicalCashUnit> PhysicalCashUnits { get; set; } = new List<PhysicalCashUnit>();
        public List<LogicalCashUnit> LogicalCashUnits { get; set; } = new List<LogicalCashUnit>();
        public int TransportCount { get; set; }
    }
}

namespace Mei.Bnr.Module
{
    public enum ErrorCode { Ok, BootRunning, ModuleOpened, CouldNotLoadMoney }

    public class Status
    {
    }

    public class StatusOverview
    {
        public string Id { get; set; }
    }

    public class Module
    {
        public Status Status { get; set; }
    }
}

namespace Mei.Bnr.Module.MainModule
{
    public enum ErrorCode { Ok, BootRunning, Abort }

    public class StatusOverview : Mei.Bnr.Module.StatusOverview
    {
        public ErrorCode ErrorCode { get; set; }
        public BillTransportStatus BillTransportStatus { get; set; }
    }
}

namespace Mei.Bnr.Module.Bundler
{
    public enum ErrorCode { Ok, SoftwareIncompatible }

    /// <summary>The escrow: BillStorageStatus is its fill state.</summary>
    public class StatusOverview : Mei.Bnr.Module.StatusOverview
    {
        public ErrorCode ErrorCode { get; set; }
        public BillStorageStatus BillStorageStatus { get; set; }
    }
}

namespace Mei.Bnr.Module.Cashbox
{
    public enum ErrorCode { Ok, BootRunning, ModuleMissing }

    public class Status : Mei.Bnr.Module.Status
    {
        public ErrorCode ErrorCode { get; set; }
        public BillStorageStatus BillStorageStatus { get; set; }
    }

    public class StatusOverview : Mei.Bnr.Module.StatusOverview
    {
        public ErrorCode ErrorCode { get; set; }
    }

    public class Cashbox : Mei.Bnr.Module.Module
    {
    }
}

namespace Mei.Bnr.Module.Loader
{
    public class StatusOverview : Mei.Bnr.Module.StatusOverview
    {
        public Mei.Bnr.Module.ErrorCode ErrorCode { get; set; }
        public BillTransportStatus BillTransportStatus { get; set; }
    }
}

namespace Mei.Bnr.Module.Recycler
{
    public class StatusOverview : Mei.Bnr.Module.StatusOverview
    {
        public Mei.Bnr.Module.ErrorCode ErrorCode { get; set; }
        public BillTransportStatus BillTransportStatus { get; set; }
    }
}

namespace Mei.Bnr.Module.Spine
{
    public class StatusOverview : Mei.Bnr.Module.StatusOverview
    {
        public Mei.Bnr.Module.ErrorCode ErrorCode { get; set; }
        public BillTransportStatus BillTransportStatus { get; set; }
    }
}
