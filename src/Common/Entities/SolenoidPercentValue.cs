namespace HTControl.Common.Entities
{
    /// <summary>
    /// The duty of one solenoid during a step.
    /// </summary>
    public class SolenoidPercentValue
    {
        /// <summary>
        /// The solenoid's Index.
        /// </summary>
        public ushort Index { get; set; }

        /// <summary>
        /// 0–100.
        /// </summary>
        public float PercentValue { get; set; }
    }
}
