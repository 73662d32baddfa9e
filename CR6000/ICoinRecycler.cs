/*
 * Declares what a CR6000 coin recycler exposes: initialisation, status and info queries, reset,
 * coin acceptance and dispensing of an amount.
 */
using System.Threading;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices;
using Mint.Hardware.CashRecycler.CpiBNR.CR6000.Models;

namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000
{
    public interface ICoinRecycler
    {
        bool Init(bool ignoreLastEvents);

        bool GetDeviceStatus();

        string GetDeviceInfo();

        void ResetDevice();

        /// <summary>
        /// Takes separate tokens, so finishing and cancelling a payment can be signalled
        /// independently.
        /// </summary>
        void AcceptAmount(CancellationToken paymentFinishToken, CancellationToken paymentCancelToken);

        MoneyOutVerifyModel DispenseAmount(decimal amount);
    }//end interface
}//end namespace
