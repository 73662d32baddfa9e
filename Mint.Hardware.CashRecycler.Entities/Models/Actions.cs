/*
 * Callbacks a recycler uses to report to its host; any callback not assigned stays null.
 */
using System;
using Mint.Hardware.CashRecycler.Entities.Interfaces;

namespace Mint.Hardware.CashRecycler.Entities.Models
{
    public class Actions
    {
        /// <summary>
        /// Receives every response type that implements ICashRecyclerResponse, such as
        /// CashInResponse or PayoutResponse.
        /// </summary>
        public Action<ICashRecyclerResponse> OnResponse { get; set; }
        public Action OnTransportError { get; set; }
        public Action OnIncorrectState { get; set; }
        /// <summary>
        /// The example prints the two strings as device and state.
        /// </summary>
        public Action<string, string> OnPaymentStart { get; set; }
        public Action<string> OnPaymentFinish { get; set; }
        public Action<CashRecyclerStatus> OnStatus { get; set; }
        public Action<CustomWindowModel> OnOpenCustomWindow { get; set; }
        public Action BeginProcessingEnteredMoney { get; set; }
        public Action EndProcessingEnteredMoney { get; set; }
    }
}
