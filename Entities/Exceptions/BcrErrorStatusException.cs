/*
 * Exception for Bcr error status failures; it adds no state of its own and offers the usual empty,
 * message and message-plus-inner constructors.
 */
using System;

namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Exceptions
{
    public class BcrErrorStatusException : Exception
    {
        public BcrErrorStatusException()
        {
        }

        public BcrErrorStatusException(string message) : base(message)
        {
        }

        public BcrErrorStatusException(string message, Exception inner) : base(message, inner)
        {
        }
    }

}
