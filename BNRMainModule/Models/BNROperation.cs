/*
 * Holds the outcome of one device operation: its identification id, its result codes, its data,
 * and an optional wait handle. Both result codes start as BNR_OPERATIONEXPIRED, so an operation
 * that is never updated reads as expired. Update fills in the reported values, and SetCompleted
 * then releases any thread waiting on the handle.
 */
using Mei.Bnr;
using System.Threading;

namespace Mint.Hardware.CashRecycler.CpiBNR.BNRMainModule.Models
{
    public class BNROperation
    {
        public int IdentificationId { get; set; }
        public OperationId OperationId { get; set; }
        public BnrXfsErrorCode? Result { get; set; } = BnrXfsErrorCode.BNR_OPERATIONEXPIRED;
        public BnrXfsErrorCode ExtendedResult { get; set; } = BnrXfsErrorCode.BNR_OPERATIONEXPIRED;
        public object Data { get; set; }
        public TransactionType TransactionType { get; set; }
        public XfsCashOrder CashOrder { get; set; }
        private EventWaitHandle EventWaitHandle { get; set; }

        public BNROperation()
        {
        }
        public BNROperation(int identificationId)
        {
            IdentificationId = identificationId;
        }

        public BNROperation(int identificationId, EventWaitHandle ewh)
        {
            IdentificationId = identificationId;
            EventWaitHandle = ewh;
        }

        public void Update(OperationId operationId, BnrXfsErrorCode result, BnrXfsErrorCode extendedResult, object data)
        {
            OperationId = operationId;
            Result = result;
            ExtendedResult = extendedResult;
            Data = data;
        }

        /// <summary>
        /// Copies the results of another instance but keeps this instance's IdentificationId,
        /// TransactionType and wait handle; unlike the other overload, it also copies CashOrder.
        /// </summary>
        public void Update(BNROperation other)
        {
            OperationId = other.OperationId;
            Result = other.Result;
            ExtendedResult = other.ExtendedResult;
            Data = other.Data;
            CashOrder = other.CashOrder;
        }

        public void SetCompleted()
        {
            // Does nothing for instances built without a wait handle.
            EventWaitHandle?.Set();
        }
    }
}
