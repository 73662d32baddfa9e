using System;

namespace Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib
{
    /// <summary>
    /// A ccTalk exchange failed: port closed, no or incomplete reply, or bad checksum.
    /// </summary>
    public class CctalkException : Exception
    {
        public CctalkException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
