using System.Text;


namespace Mint.Hardware.CashRecycler.CpiBNR.CR6000.Models
{
    /// <summary>
    /// Provides activity bits from the Coin Acceptor Activity Register.<br></br>
    /// Singulator Running – This bit is set when attempting to eject a coin.It is cleared 
    /// once the coin has left the Typer. This will indicate that a coin has left the Typer, but has not 
    /// necessarily been dispensed.<br></br>
    /// Escalator Running – This bit is set when attempting to move coins from one Hopper to another.This is 
    /// cleared once the coins have been moved successfully.<br></br>
    /// Jammed – This bit is set when the jammed flag is active. This is cleared once the Service Mode has 
    /// been entered and exited normally.<br></br>
    /// Processing Money In - This bit is set whilst the unit is processing money. This is cleared once all 
    /// monies have been accepted or rejected from the note / coin entry.<br></br>
    /// Processing Money Out - This bit is set whilst the unit is processing money. This is cleared once a
    /// dispense request is completed.<br></br>
    /// Fault Detected – This bit is set when a coin is detected where the type cannot be determined.<br></br>
    /// Avalanche Detected – This bit is currently not used.<br></br>
    /// Charger Initialising - This bit is set while the power up sequence is running whilst the machine is moving
    /// the Position Encoder, Divert,and Flap Homing routines.<br></br>
    /// Entry Flap Open – This bit is set while the coin acceptor Entrance Flap is open (E9 or EA NS soft closure in 
    /// progress).<br></br>
    /// Continuous Rejects – This bit is set if there are 10 continuous rejects (including UBF) from the coin path.<br></br>
    /// Hopper Configuration Change – This bit is set when a change in the hopper configuration has 
    /// been detected at power up / after a hopper change in NS.<br></br>
    /// Reject Divert Active – This bit is set while the Diverter is making its rejection move.This is cleared once the diverter has moved to its home position.<br></br>
    /// Exit Cup Full – This bit is set when the device is dispensing and the exit cup is full, the value replicates
    /// the state of the"microswitch".This Diagnostic is partially cleared when the value returns to low 
    /// and the flag is clearedNOTE:The Service Mode is needed to fully clear the bit if this was set during a dispense.<br></br>
    /// Non Fatal Fault Detected – This indicates the machine has one or more faults that CANNOT be cleared 
    /// by a power cycle.The bit is only cleared when the Service Mode is entered and left normally.
    /// </summary>
    public class CoinAcceptorActivityRegister
    {
        /// <summary>
        /// Each property mirrors one bit of the activity register; the class only holds the flags
        /// and does not decode them, so nothing here fixes a bit order.
        /// </summary>
        public bool SingulatorRunning { get; set; }
        public bool EscalatorRunning { get; set; }
        public bool ProcessingMoneyIn { get; set; }
        /// <summary>
        /// Both processing flags can read true at once if money is taken in while a dispense is
        /// still running.
        /// </summary>
        public bool ProcessingMoneyOut { get; set; }
        public bool FaultDetected { get; set; }
        public bool AvalancheDetected { get; set; }
        public bool ChargerInitialising { get; set; }
        public bool EntryFlapOpen { get; set; }
        public bool ContinuousRejects { get; set; }
        public bool HopperConfigurationChange { get; set; }
        public bool RejectDivertActive { get; set; }
        /// <summary>
        /// A dispense-time exit cup full can stay set after the switch returns low, until Service
        /// Mode is entered and left.
        /// </summary>
        public bool ExitCupFull { get; set; }
        /// <summary>
        /// Unlike the other faults, a power cycle does not clear this; only a normal Service Mode
        /// entry and exit does.
        /// </summary>
        public bool NonFatalFaultDetected { get; set; }
        /// <summary>
        /// The three reserved flags carry no documented meaning and default to false.
        /// </summary>
        public bool Reserved { get; set; }
        public bool ReservedChargerTestMode { get; set; }
        public bool ReservedDebugConsoleOutputReady { get; set; }
    }//end class
}//end namespace
