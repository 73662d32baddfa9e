using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Connections;
using Mint.Hardware.CashRecycler.CpiBNR.CR6000;

namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    /// <summary>
    /// A coin acceptor on a ccTalk line: identity, status and error events. Nothing is sent until
    /// a derived class opens the connection.
    /// </summary>
    public class CoinAcceptor : IDisposable
    {
        private const string DefaultConfigWord = "0:UA010A:10;1:UA025A:25;2:UA050A:50;3:UA100A:100;4:UA200A:200;5:UA500A:500";

        protected CP6000CctalkDevice _rawDev;
        protected Dictionary<byte, CoinTypeInfo> _coins;
        protected Dictionary<byte, string> _errorNames;

        public CoinAcceptor(byte addr, ICctalkConnection connection)
            : this(addr, connection, DefaultConfig, null)
        {
        }

        public CoinAcceptor(byte addr, ICctalkConnection connection, Dictionary<byte, CoinTypeInfo> coins, Dictionary<byte, string> errorNames)
        {
            _rawDev = new CP6000CctalkDevice();
            BaseInit(addr, connection, coins, errorNames);
        }

        public event EventHandler<CoinAcceptorErrorEventArgs> ErrorMessageAccepted;

        public ILogger Logger { get; set; } = NullLogger.Instance;

        public CctalkDeviceTypes DeviceCategory { get; protected set; }

        public int SerialNumber { get; protected set; }

        public string Manufacturer { get; protected set; }

        public string ProductCode { get; protected set; }

        public bool IsInitialized { get; protected set; }

        /// <summary>
        /// A flag only: setting it sends nothing (the port may already be closed).
        /// </summary>
        public bool IsInhibiting { get; set; }

        public ICctalkConnection Connection => _rawDev.Connection;

        /// <summary>
        /// Coin positions from the coin configuration string (see TryParseConfigWord).
        /// </summary>
        public static Dictionary<byte, CoinTypeInfo> DefaultConfig
        {
            get
            {
                TryParseConfigWord(DefaultConfigWord, out var coins);
                return coins;
            }
        }

        /// <summary>
        /// Reads "position:name:value" entries separated by ';', e.g. "0:UA010A:10;1:UA025A:25":
        /// position 0-255 (each once), a non-empty coin id, and the value in minor units (invariant
        /// culture). Blank entries are skipped; an empty string or any bad entry gives false.
        /// </summary>
        public static bool TryParseConfigWord(string configWord, out Dictionary<byte, CoinTypeInfo> coins)
        {
            coins = new Dictionary<byte, CoinTypeInfo>();
            foreach (var entry in (configWord ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = entry.Split(':', StringSplitOptions.TrimEntries);
                if (parts.Length != 3
                    || !byte.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var position)
                    || parts[1].Length == 0
                    || !decimal.TryParse(parts[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
                    || !coins.TryAdd(position, new CoinTypeInfo { Name = parts[1], Value = value }))
                {
                    coins = null;
                    return false;
                }
            }
            if (coins.Count > 0) return true;
            coins = null;
            return false;
        }

        /// <summary>
        /// Points the device at its address and line and keeps the coin and error-name maps;
        /// calling it again just sets them again.
        /// </summary>
        protected void BaseInit(byte addr, ICctalkConnection connection, Dictionary<byte, CoinTypeInfo> coins, Dictionary<byte, string> errorNames)
        {
            _rawDev.Address = addr;
            _rawDev.Connection = connection;
            _coins = coins ?? DefaultConfig;
            _errorNames = errorNames ?? new Dictionary<byte, string>();
        }

        /// <summary>
        /// Self check (header 232): the device's fault code, Ok when there is none.
        /// </summary>
        public CctalkDeviceStatus GetStatus()
        {
            var data = _rawDev.PerformSelfCheck();
            return data.Length > 0 ? (CctalkDeviceStatus)data[0] : CctalkDeviceStatus.UnspecifiedFault;
        }

        public int CmdSerial()
        {
            return _rawDev.CmdGetSerial();
        }

        protected void RaiseInvokeErrorEvent(CoinAcceptorErrorEventArgs e)
        {
            ErrorMessageAccepted?.Invoke(this, e);
        }

        public virtual void UnInit()
        {
            IsInitialized = false;
        }

        /// <summary>
        /// Also disposes the connection; calling it twice is harmless.
        /// </summary>
        public virtual void Dispose()
        {
            UnInit();
            Connection?.Dispose();
        }
    }
}
