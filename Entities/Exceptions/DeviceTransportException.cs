/*
 * Exception for device transport failures; it adds no fields and offers the usual empty, message
 * and message-plus-inner constructors.
 */
using System;

namespace Mint.Hardware.CashRecycler.CpiBNR.Entities.Exceptions
{
    public class DeviceTransportException :Exception
    {
        public DeviceTransportException()
        {
            
        }

        public DeviceTransportException(string message) : base(message)
        {

        }

        public DeviceTransportException(string message, Exception inner) : base(message, inner)
        {

        }
    }
}
