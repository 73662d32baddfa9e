/*
 * Carries an error code and its text to CoinAcceptor.ErrorMessageAccepted handlers; both values
 * are fixed at construction.
 */
using System;

namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices
{
    public class CoinAcceptorErrorEventArgs : EventArgs
    {
        public CoinAcceptorErrorEventArgs(CoinAcceptorErrors error, string errorMessage)
        {
            Error = error;
            ErrorMessage = errorMessage;
        }

        public CoinAcceptorErrors Error { get; }

        public string ErrorMessage { get; }
    }
}
