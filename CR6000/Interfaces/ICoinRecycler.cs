using System.Collections.Generic;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Mint.Hardware.CashRecycler.Entities.Models;
using System.Threading;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Enums;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Enums;

namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000.Interfaces
{
    public interface ICoinRecycler
    {
        /// <summary>
        /// Get device initialization status
        /// </summary>
        /// <returns></returns>
        bool GetDeviceStatus();

        /// <summary>
        /// Gets transaction status
        /// </summary>
        /// <returns></returns>
        DeviceTransactionStatus TransactionStatus { get; }

        /// <summary>
        /// Get device information
        /// </summary>
        /// <returns></returns>
        string GetDeviceInfo();

        /// <summary>
        /// Force reset device
        /// </summary>
        void ResetDevice();

        /// <summary>
        /// Closes the device, waits, and reopens it ignoring pending events; returns whether
        /// reopening succeeded.
        /// </summary>
        bool RestartDevice();

        /// <summary>
        ///  Execution of any command, that is present in the activity register
        /// </summary>
        /// <param name="header">Command header</param>
        /// <returns></returns>
        byte[] ExecudeCommand(int header);

        /// <summary>
        /// Sets master inhibit status
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        byte[] SetMasterInhibitStatus(int status);

        /// <summary>
        /// Allows current transaction to accept money
        /// Automatically cache accepted coins
        /// </summary>
        /// <param name="paymentFinishToken"></param>
        /// <param name="paymentCancellationToken"></param>
        void AcceptAmount(CancellationToken paymentFinishToken, CancellationToken paymentCancellationToken);

        /// <summary>
        /// Dispenses amount from cached coins
        /// </summary>
        /// <param name="amount"></param>
        MoneyOutVerifyModel DispenseAmount(decimal amount);

        /// <summary>
        /// Dispenses money from specific hopper number
        /// </summary>
        /// <param name="hopperNo"></param>
        /// <param name="count"></param>
        void DispenseHopperPattern(int hopperNo, int count);

        /// <summary>
        /// Purge all hoppers. To dispense from a specific hopper, provide a hoprper number and count of coins to dispense
        /// </summary>
        /// <param name="hopperNo"></param>
        /// <param name="count"></param>
        bool PurgeHopper(int hopperNo = 255, int count = 0);

        /// <summary>
        /// Returns coins by type
        /// </summary>
        /// <returns></returns>
        List<CoinCount> RequestCoinInByType();

        /// <summary>
        /// Returns coins dispensed by type
        /// </summary>
        /// <returns></returns>
        List<CoinCount> RequestCoinOutByType();

        /// <summary>
        /// Accept money from calculated transaction
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="bulkMode"></param>
        List<CoinCount> MoneyUploading(CancellationToken cancellationToken, int bulkMode = 1);

        /// <summary>
        /// Dispenses 
        /// </summary>
        /// <returns></returns>
        List<MoneyModel> DispenseAllHoppers(bool toFloat);

        /// <summary>
        /// Returns current count of inserted coins
        /// </summary>
        /// <returns></returns>
        int RequestCashboxValue();

        /// <summary>
        /// Updates current count of inserted coins
        /// </summary>
        /// <returns></returns>
        void ModifyCashboxValue(int value);

        /// <summary>
        /// Returns only hoppers that have a coin identifier.
        /// </summary>
        List<CoinHopperBalance> GetPayoutInfo();

        /// <summary>
        /// Fully closes and reopens the device; failures are rethrown as transport errors.
        /// </summary>
        bool TestDevice();

        /// <summary>
        /// Gets cashbox models from inserted money
        /// </summary>
        /// <returns></returns>
        IEnumerable<MoneyModel> GetCashboxMoneyModels();

        /// <summary>
        /// Gets hoppers models from inserted money
        /// </summary>
        /// <returns></returns>
        IEnumerable<MoneyModel> GetHoppersMoneyModels();

        /// <summary>
        /// Dispenses not empty hopper, based on money model
        /// </summary>
        /// <param name="moneyModel"></param>
        MoneyModel EmptyHopper(MoneyModel moneyModel, bool toFloat);

        /// <summary>
        /// Dispenses not empty hopper, based on money model and float level
        /// </summary>
        /// <param name="moneyModel"></param>
        /// <param name="floatLevel"></param>
        /// <returns></returns>
        MoneyModel EmptyHopper(MoneyModel moneyModel, int floatLevel);

        /// <summary>
        /// Rolling back last transaction
        /// </summary>
        /// <returns></returns>
        MoneyOutVerifyModel TransactionRollback();

        /// <summary>
        /// Updates hopper value
        /// </summary>
        /// <param name="moneyModel"></param>
        /// <returns></returns>
        int UpdateHopperValue(MoneyModel moneyModel);

        /// <summary>
        /// Sets the matching hopper's stored balance to zero; does nothing when no hopper matches.
        /// </summary>
        void ResetHopperValue(MoneyModel moneyModel);

        /// <summary>
        /// Clears the device money counter; does nothing when no device exists.
        /// </summary>
        void ClearMoneyCounters();
    }
}
