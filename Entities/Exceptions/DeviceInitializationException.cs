/*
 * Exception for device initialization failures; it holds no extra data and offers the usual empty,
 * message and message-plus-inner constructors.
 */
using System;

namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Exceptions
{
    public class DeviceInitializationException : Exception
    {
        public DeviceInitializationException()
        {
           
        }

        public DeviceInitializationException(string message) : base(message)
        {
          
        }

        public DeviceInitializationException(string message, Exception inner) : base(message, inner)
        {

        }
    }
}
