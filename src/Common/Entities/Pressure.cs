namespace HTControl.Common.Entities
{
    /// <summary>
    /// A pressure sensor of the profile. Index 0–7 is read by board 1, 8–15 by board 2.
    /// </summary>
    public class Pressure : IMeasuredObject
    {
        public int Index { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// The pressure a full-scale reading stands for.
        /// </summary>
        public double MaxValue { get; set; }

        /// <summary>
        /// Half-width of the expected band, in percent of the expected value.
        /// </summary>
        public double Tolerance { get; set; }

        public string CommentString { get; set; }

        /// <summary>
        /// Graph colour as text ("#RRGGBB", "#AARRGGBB" or a colour name); empty for the default.
        /// </summary>
        public string PreferredColor { get; set; }
    }
}
