/*
 * Result of MoneyUploading: the money available and inserted, with the times the upload started
 * and completed.
 */
using System;
using System.Collections.Generic;
using Mint.Hardware.CashRecycler.Entities.Interfaces;

namespace Mint.Hardware.CashRecycler.Entities.Models.Responses
{
    public class MoneyUploadingResponse : ICashRecyclerResponse
    {
        public List<MoneyModel> AvaliableMoney { get; set; }
        public List<MoneyModel> InsertedMoney { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime CompletedAt { get; set; }
    }
}
