using System.Collections.Generic;
using System.Threading;
using Mei.Bnr;
using Microsoft.Extensions.Logging;
using Mint.Hardware.CashRecycler.CpiBNR.Entities;
using Mint.Hardware.CashRecycler.CpiBNR.BNRMainModule.Models;
using Mint.Hardware.CashRecycler.Entities.Models.Responses;

namespace Mint.Hardware.CashRecycler.CpiBNR.BNRMainModule
{
    public interface IBNRMainModule
    {
        bool Init();

        DeviceStatus? GetDeviceStatus();

        string GetDeviceInfo();

        bool ResetDevice();

        /// <summary>
        /// The first token ends accepting normally when payment is finished; the second cancels it.
        /// </summary>
        void AcceptAmount(CancellationToken paymentFinishToken, CancellationToken cancellationToken);

        /// <summary>
        /// Returns an int whose meaning this contract does not define.
        /// </summary>
        int DispenseAmount(int amount, CancellationToken token);

        List<DenominationBillCount> GetMoneyStatus();

        void SelfTest();

        /// <summary>
        /// Rolls back the notes taken in during the current transaction.
        /// </summary>
        PayoutResponse TransactionRollback();

        /// <summary>
        /// Whether escrow is empty
        /// </summary>
        bool IsEscrowEmptied { get; }

        /// <summary>
        /// Sends a value to the CU, which then updates the Loader Cu content.
        /// </summary>
        /// <param name="value">Value to be sent to cu</param>
        void SetLoaderCuContent(uint value, string pcuName);
    }
}
