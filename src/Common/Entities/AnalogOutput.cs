namespace HTControl.Common.Entities
{
    public class AnalogOutput
    {
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Target in volts (0–10).
        /// </summary>
        public double Value { get; set; }
    }
}
