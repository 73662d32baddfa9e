using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Devices;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib.Messages;
using Mint.Hardware.CashRecycler.CpiBNR.CcTalkLib;
using Mint.Hardware.CashRecycler.CpiBNR.Entities.Models;
using Newtonsoft.Json;

namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000
{
    /// <summary>
    /// Driver for the coin recycler; each method sends one command header over the shared
    /// connection, and most check the reply length before decoding it.
    /// </summary>
    public class CP6000CctalkDevice : GenericCctalkDevice, ICctalkDevice
    {

        private bool _coinValidatorStatus { get; set; }

        public CP6000CctalkDevice() {

        }

        #region messages


        /// <summary>
        /// Builds a request addressed from SourceAddress to this device's Address with the given
        /// header and payload.
        /// </summary>
        public CctalkMessage CreateMessage(byte header, byte[] data)
        {
            return new CctalkMessage()
            {
                Data = data,
                DestAddr = Address,
                SourceAddr = SourceAddress,
                Header = header
            };
        }


        public byte[] ExecuteCommand(byte header)
        {
            // Sends a command with no payload and returns the raw reply data without checking its
            // length.
            CctalkMessage request = CreateMessage(header);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            return respond.Data;
        }


        public void EnableCoinValidator()
        {
            //data for coins 0,1,2,3,4,5
            ModifyInhibitStatus(new byte[] { 255, 255 });
        }

        public void DisableCoinValidator()
        {
            // Both mask bytes set to 0 inhibit every coin position.
            ModifyInhibitStatus(new byte[] { 0, 0 });
        }
        //247	Request variable set
        public byte[] RequestVariableSet()
        {

 
            CctalkMessage request = CreateMessage(247);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            // Replies shorter than 3 bytes are rejected; the message text names
            // ModifyInhibitStatus.
            if (respond.DataLength < 3) throw new InvalidDataException("[CP6000 cctalk device] ModifyInhibitStatus: wrong data format");
            return respond.Data;
        }


        //232	Perform Self Check

        public byte[] PerformSelfCheck()
        {
            CctalkMessage request = CreateMessage(232);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            return respond.Data;
        }

        //231	Modify inhibit status	0 - 1 where first relates to coins 0 - 7, The values relate to acceptable (1) or inhibited(0)


        public void ModifyInhibitStatus(byte[] data)
        {

            // The inhibit mask must be exactly two bytes, one bit per coin position; other lengths
            // are logged and rejected before anything is sent.
            if (data.Length != 2)
            {
                Log.LogError("[CP6000 cctalk device] ModifyInhibitStatus: wrong data format");
                throw new InvalidDataException("[CP6000 cctalk device] ModifyInhibitStatus: wrong data format");
            }

            CctalkMessage request = CreateMessage(231, data);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
        }

        // 230
        public int RequestInhibitStatus()
        {
            CctalkMessage request = CreateMessage(230);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);

            if (respond.Data.Length < 2)
            {
                return 0;
            }

            // Reports enabled (1) when either inhibit mask byte is non-zero, that is when any coin
            // position is accepted; a response shorter than two bytes counts as disabled (0), so a
            // short reply can't be told apart from a disabled device.
            return (respond.Data[0] > 0 || respond.Data[1] > 0) ? 1 : 0;
        }





        public byte[] RequestCoinsOutByType()
        {
            CctalkMessage request = CreateMessage(193);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            // An empty reply returns null rather than an empty array.
            if (respond.DataLength < 1)
            {
                return null;
            }

            return respond.Data;
        }

        // 186

        public byte[] ReadActiveCashbox()
        {
            CctalkMessage request = CreateMessage(186);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            // A reply under 6 bytes returns null rather than a partial cashbox record.
            if (respond.Data.Length < 6)
                return null;
            return respond.Data;
        }


        //184	Request Coin ID	 	Ascii 6 bytes max of default ID names for each coin type returned.
        public string RequestCoinId(byte coinPosition)
        {
            CctalkMessage request = CreateMessage(184, new[] { coinPosition });
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            // The coin ID is at least 6 ASCII bytes; a shorter reply throws instead of returning a
            // partial name.
            if (respond.DataLength < 6) throw new InvalidDataException("[CP6000 cctalk device] RequestCoinId: Invalid respond data");
            return ParseAsciiHelper(respond.Data);
        }
        //170	Enter bulk loader mode	0 - Pause Dispensing. 1 - Add to loader bulk store mode, 2 - add to payout mode

        public void EnterBulkRefillMode(int mode)
        {
            // The mode is cut to one byte: 0 pauses dispensing, 1 adds to the bulk store, 2 adds
            // to payout.
            CctalkMessage request = CreateMessage(170, new byte[] {(byte) mode});
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
        }

        //169	Exit bulk loader mode

        public void ExitBulkRefillMode()
        {
            CctalkMessage request = CreateMessage(169);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
        }

        //         151	Direct Pay (Level 3 Only)
        public void DirectPay(byte[] data)
        {
            // The data argument is not sent; the command goes out with no payload.
            CctalkMessage request = CreateMessage(151);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
        }


        //         128	Request Money IN	 	Returns sum of last coin in 10p coin values as a 4 byte integer.
        public int RequestMoneyIn()
        {
            CctalkMessage request = CreateMessage(128);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            if (respond.DataLength < 4)
            {
                throw new InvalidDataException("[CP6000 cctalk device] RequestMoneyIn: wrong data format");
            }

            var data = respond.Data;
            // Reads the first 4 bytes as a 32-bit integer in host byte order.
            return BitConverter.ToInt32(data, 0);
        }
        //         127	Request Money OUT	 	Returns Sum of last payout in 10p coin values
        public int? RequestMoneyOut()
        {
            CctalkMessage request = CreateMessage(127);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            if (respond.DataLength < 11)
                return null;

            var data = respond.Data;
            // The first 4 bytes are the sum as a 32-bit integer in host byte order, as in
            // RequestMoneyIn; a reply under 11 bytes gives null.
            return BitConverter.ToInt32(data, 0);
        }
        //         126	Clear money counters	 	Resets money counters
        public void ClearMoneyCounters()
        {
            CctalkMessage request = CreateMessage(126);
            CctalkMessage response = Connection.Send(request, _checksumHandler);
        }
        // 125	Pay money out	Number of coin currency units to pay out,Modifiers 0-255	 	
        public void PayMoneyOut(int amount)
        {
            // The amount is sent as a 4-byte integer in host byte order; the reply is only logged,
            // and a reply under 11 bytes ends the method early.
            CctalkMessage request = CreateMessage(125, BitConverter.GetBytes(amount));
            Log?.LogDebug("CP6000CctalkDevice [PayMoneyOut] " + JsonConvert.SerializeObject(request, Formatting.Indented));
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            Log?.LogDebug("CP6000CctalkDevice [PayMoneyOut] " + JsonConvert.SerializeObject(respond, Formatting.Indented));
            if (respond.DataLength < 11)
                return;
            var data = respond.Data;
        }

        //         124	Verify money out	 	Returns a count of number coins paid and requested number of coins to pay
        public MoneyOutVerifyModel VerifyMoneyOut()
        {
            CctalkMessage request = CreateMessage(124);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            if (respond.DataLength < 9)
            {
                return null;
            }

            var data = respond.Data;

            var status = data[0];

            // Bytes 1-4 hold the paid amount and bytes 5-8 the requested amount, each decoded in
            // host byte order; byte 0 is the status, so at least 9 bytes are needed.
            var paidAmount = BitConverter.ToInt32(data.Skip(1).Take(4).ToArray(), 0);
            var expectedAmount = BitConverter.ToInt32(data.Skip(5).Take(4).ToArray(), 0);
            return new MoneyOutVerifyModel(paidAmount, expectedAmount, status);
        }

        //         123	Request Activity Register	0 - Generate 255 if priority (as bit format data 0-7 and 0-7)
        public byte[] RequestActivityRegister()
        {
            CctalkMessage request = CreateMessage(123);
            CctalkMessage response = Connection.Send(request, _checksumHandler);
            return response.Data;
        }

        //         122	Request Error Status		1st error code, 2nd End of tube count
        public byte[] RequestErrorStatus()
        {
            CctalkMessage request = CreateMessage(122);
            CctalkMessage response = Connection.Send(request, _checksumHandler);
            // Needs at least the error code and the end-of-tube count, so under 2 bytes throws.
            if (response.DataLength < 2) throw new InvalidDataException("[CP6000 cctalk device] RequestErrorStatus: wrong data format");
            return response.Data;
        }

        //         121	Purge Hopper	0 - 2 if device(payout) fitted. (default of 255)		
        public byte[] PurgeHopper(byte hopperNo = 255, byte count = 0)
        {
            // With the defaults, hopper 255 and count 0 are sent; replies under 11 bytes return
            // null.
            byte[] datas = new byte[] { hopperNo, count };

            CctalkMessage request = CreateMessage(121, datas);
            CctalkMessage response = Connection.Send(request, _checksumHandler);
            if (response.DataLength < 11)
                return null;
            return response.Data;
        }

        //         120	Modify hopper balance	0, 0 - 7		
        public void ModifyHopperBalance(int hopperNo, int count)
        {
            // The count is cut to 16 bits, so values outside -32768..32767 wrap; only the low byte
            // of the hopper number is sent.
            var countBytes = BitConverter.GetBytes((Int16)count);
            // Payload layout: hopper byte, then the count low byte and high byte in host byte
            // order (little-endian on common platforms).
            CctalkMessage request = CreateMessage(120, new[] { BitConverter.GetBytes(hopperNo)[0], countBytes[0], countBytes[1] });
            CctalkMessage response = Connection.Send(request, _checksumHandler);

            Log?.LogWarning($"[CP6000] ModifyHopperBalance response : {response}");
        }

        //         119	Request hopper balance	0, 1, 2 – up to 7		
        public CoinHopperBalance RequestHopperBalance(int hopperNo)
        {
            // The hopper number is sent as the single payload byte.
            CctalkMessage request = CreateMessage(119, new[] { (byte)hopperNo });
            CctalkMessage response = Connection.Send(request, _checksumHandler);

            if (response.Data.Length < 8)
            {
                Log.LogError("[Cp6000 cctalk device] RequestHopperBalance - bad response.");
                return null;
            }

            // The first 6 bytes are the ASCII coin identifier and bytes 6-7 the 16-bit balance, so
            // replies shorter than 8 bytes are rejected.
            var coin = ParseAsciiHelper(response.Data.Take(6).ToArray());
            byte[] balanceBytes = response.Data.Skip(6).Take(2).ToArray();
            Int16 balance = BitConverter.ToInt16(balanceBytes, 0);

            return new CoinHopperBalance() { CoinIdentifier = coin, Count = balance, HopperNo = hopperNo };
        }

        //         118	Modify cashbox value	Set the new value on the cashbox. Accepts 4 bytes max per option C of header 228.		
        public void ModifyCashboxValue(int value)
        {
            byte[] valueBytes = BitConverter.GetBytes(value);
            // BitConverter.GetBytes on an int always yields 4 bytes, so this check never throws.
            if (valueBytes.Length > 4)
            {
                throw new InvalidDataException("[CP6000 cctalk device] ModifyCashboxValue: Invalid message data");
            }

            CctalkMessage request = CreateMessage(118, valueBytes);
            CctalkMessage response = Connection.Send(request, _checksumHandler);
        }


        //         117	Request cashbox value
        public int RequestCashBoxValue()
        {
            CctalkMessage request = CreateMessage(117);
            CctalkMessage response = Connection.Send(request, _checksumHandler);

            if (response.Data.Length < 4)
            {
                Log.LogError("[Cp6000 cctalk device] RequestCashBoxBalance - bad response.");
                return 0;
            }

            // A reply shorter than 4 bytes returns 0, so a bad reply looks like an empty cashbox.
            return BitConverter.ToInt32(response.Data, 0);
        }


        //104	Request service status	mode	Modes:0x00	Normal	All device statuses available.

        //0x01	Reset Mechanism	Will reset any jammed mechanical parts.

        //0x02	Home Mechanism	Homes mechanism to a sensed position, useful for dispensers and hoppers.

        //0x03	SRP Auto detect	For DCE ID-s 100-110 will execute a hardware reset. Set SRP is required after use to .enable DSR connection		
        public CctalkDeviceServiceStatus RequestServiceStatus(byte mode = 0x00)
        {
            CctalkMessage request = CreateMessage(104, new byte[] { mode });
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            // In mode 0x01 the reply is not read and ResetMechanism is returned as is; other modes
            // read the first data byte, which throws if the reply carries no data.
            return mode == 0x01 ? CctalkDeviceServiceStatus.ResetMechanism : (CctalkDeviceServiceStatus)respond.Data[0];
        }

        //         86		Requests audit counter total in byte 4 as 32 bit int

        //Response data array:
        //B1-B4 Audit Index Total counter
        public CoinAuditCounter RequestAuditCounter(int auditIndex, int counterIndex)
        {
            CctalkMessage request = CreateMessage(86, new byte[] { (byte)auditIndex, (byte)counterIndex });
            CctalkMessage response = Connection.Send(request, _checksumHandler);
            // The counter is the first 4 bytes as a 32-bit integer; shorter replies log an error
            // and return null.
            if (response.Data.Length < 4)
            {
                Log.LogError("[Cp6000 cctalk device] RequestAuditCounter - bad response.");
                return null;
            }

            return new CoinAuditCounter()
            {
                AuditIndex = auditIndex,
                CounterIndex = counterIndex,
                Counter = BitConverter.ToInt32(response.Data, 0)
            };
        }
        //         85	Dispense Hopper Pattern	 0 - 2 for valid hoppers, count 0 - 65000
        public void DispenseHopperPattern(int hopperNo, int count)
        {
            // The hopper number is cut to one byte; the count (0 - 65000) goes as two bytes, low
            // byte first, e.g. a count of 300 is sent as 44, 1.
            CctalkMessage request = CreateMessage(85, new byte[] { (byte)hopperNo, (byte)count, (byte)(count >> 8) });
            CctalkMessage response = Connection.Send(request, _checksumHandler);
        }
        //         82	Request Coins IN by Type
        public byte[] RequestCoinsInByType()
        {
            CctalkMessage request = CreateMessage(82);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            if (respond.DataLength < 1)
            {
                return null;
            }

            return respond.Data;
        }
        //         84	Request hopper capacity	0 - 2		
        public byte[] RequestHopperCapacity(int hopperNo)
        {
            // The hopper number is shifted by 2 before sending, so hopper 0 goes out as 2, with a
            // fixed second byte of 8.
            var datas = new byte[] { (byte)(hopperNo + 2), 8 };
            CctalkMessage request = CreateMessage(84, datas);
            CctalkMessage response = Connection.Send(request, _checksumHandler);
            if (response.DataLength < 2)
                return null;
            return response.Data;
        }

        //         48	Set peripheral device master inhibit status	255 - 255	 	
        public byte[] SetPeriferalDeviceMaster(byte[] data)
        {
            CctalkMessage request = CreateMessage(48, data);
            CctalkMessage respond = Connection.Send(request, _checksumHandler);
            return respond.Data;
        }

        public void DirectPay(List<CoinCount> coins)
        {
            throw new NotImplementedException("Direct pay not implemented");
        }
        #endregion
    }
}
