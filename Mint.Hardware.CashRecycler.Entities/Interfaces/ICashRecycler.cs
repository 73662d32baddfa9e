/*
 * Contract between the kiosk host and a cash recycler driver. The host sets Logger and the Actions
 * callbacks through which the driver reports events, then drives it with Init and the payment,
 * collection, uploading and status methods.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Mint.Hardware.CashRecycler.Entities.Enums;
using Mint.Hardware.CashRecycler.Entities.Models;
using Mint.Hardware.CashRecycler.Entities.Models.Responses;

namespace Mint.Hardware.CashRecycler.Entities.Interfaces
{
    public interface ICashRecycler
    {
        ILogger Logger { get; set; }
        bool IsReady { get; }
        string Id { get; }
        int Multiplier { get; }
        string CurrencyCode { get; }
        /// <summary>
        /// Settable so the host can put in its own callbacks; the example program assigns every one
        /// of them.
        /// </summary>
        Actions Actions { get; set; }
        bool UseCoinRecycler { get; }
        List<DeviceError> DeviceErrors { get; }

        CashRecyclerConnectionStatus Init();
        Task<CashRecyclerConnectionStatus> GetDeviceStatus();
        Task<CashRecyclerConnectionStatus> TestDevice();
        void Payout(decimal amount, char[] currency = null);
        void ProceedPay(decimal sum);
        Task<bool> CancelProceedPay();
        Task EndTransaction();
        void StartMoneyCollection();
        Task<MoneyCollectingResponse> MoneyCollection(bool toFloatLevel);
        /// <summary>
        /// Overload that takes one MoneyModel; the example builds it from a denomination, count,
        /// value and money type.
        /// </summary>
        Task<MoneyCollectingResponse> MoneyCollection(MoneyModel moneyModel);
        /// <summary>
        /// The token lets the caller stop uploading; the example cancels it after a given number of
        /// seconds.
        /// </summary>
        Task<MoneyUploadingResponse> MoneyUploading(CancellationToken cancellationToken);
        Task<MoneyStatusResponse> GetMoneyStatus();
        Task<bool> CheckChangePossibility();
        void CountMinimalNominals();
        Task<bool> Close();
        Task<string> GetInfo();
        Task ResetDevice();
        Task<IEnumerable<DeviceError>> GetDeviceErrors();
        void ResetCashBoxContent(MoneyModel moneyModel);
        Task<MoneyCollectingResponse> FinishMoneyCollection();
        void Denominate(int amount);
    }
}
