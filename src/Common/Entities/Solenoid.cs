namespace HTControl.Common.Entities
{
    /// <summary>
    /// A PWM solenoid of the profile. Index 0–7 is driven by board 1, 8–15 by board 2.
    /// </summary>
    public class Solenoid : IMeasuredObject
    {
        public int Index { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// The current a full-scale reading stands for.
        /// </summary>
        public float MaxPWM { get; set; }

        /// <summary>
        /// Allowed deviation from ExpectedTestValue in the solenoid test, in percent.
        /// </summary>
        public float Tolerance { get; set; }

        public double ExpectedTestValue { get; set; }
        public bool IsDC { get; set; }

        /// <summary>
        /// Graph colour as text ("#RRGGBB", "#AARRGGBB" or a colour name); empty for the default.
        /// </summary>
        public string PreferredColor { get; set; }

        /// <summary>
        /// PWM frequency in Hz, sent by the frequency command.
        /// </summary>
        public ushort Frequency { get; set; }
    }
}
