/*
 * Outcome of a command, reported through Actions.OnResponse; Exception can carry an error
 * alongside the IsOperationExecuted flag.
 */
using System;
using Mint.Hardware.CashRecycler.Entities.Interfaces;

namespace Mint.Hardware.CashRecycler.Entities.Models.Responses
{
    public class CommandStatusResponse : ICashRecyclerResponse
    {
        public object CommandInfo { get; set; }
        public bool IsOperationExecuted { get; set; }
        public Exception Exception { get; set; }
    }
}
