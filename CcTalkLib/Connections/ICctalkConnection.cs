using System;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Messages;

namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Connections
{
    public interface ICctalkConnection : IDisposable
    {
        /// <summary>
        /// Opens the line; does nothing when it is already open.
        /// </summary>
        void Open();

        void Close();

        bool IsOpen();

        /// <summary>
        /// Sends the request and returns the checked reply, never null. Throws CctalkException when
        /// there is no valid reply in time. Safe to call from several threads.
        /// </summary>
        CctalkMessage Send(CctalkMessage request, ICctalkChecksum checksumHandler);
    }
}
