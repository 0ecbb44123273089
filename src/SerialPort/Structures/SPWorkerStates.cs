namespace HTControl.SerialPort.Structures
{
    /// <summary>
    /// Snapshot of the live values returned by ISPWorker.GetStates; the arrays are copies.
    /// </summary>
    public class SPWorkerStates
    {
        /// <summary>
        /// Last raw pressure of each of the 16 channels (board 1: 0–7, board 2: 8–15).
        /// </summary>
        public ushort[] LastResults { get; set; }

        /// <summary>
        /// RMS of (sample − 4096) over the last rmsDepth current samples of each of the 16 solenoids.
        /// </summary>
        public ushort[] LastPWMResults { get; set; }

        /// <summary>
        /// Board 1's last time counter in ms.
        /// </summary>
        public long ExpectedTime1 { get; set; }

        /// <summary>
        /// Board 2's last time counter in ms.
        /// </summary>
        public long ExpectedTime2 { get; set; }

        /// <summary>
        /// Mean of the counters of the open boards; 0 when no board is open.
        /// </summary>
        public long ExpectedTime { get; set; }
    }
}
