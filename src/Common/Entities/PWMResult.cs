using System.Collections.Generic;

namespace HTControl.Common.Entities
{
    /// <summary>
    /// The current samples of one solenoid.
    /// </summary>
    public class PWMResult : IMeasureResult
    {
        public int Index { get; set; }
        public List<DataPoint> Result { get; set; }

        /// <summary>
        /// For XmlSerializer.
        /// </summary>
        public PWMResult() : this(0)
        {
        }

        public PWMResult(int index)
        {
            Index = index;
            Result = new List<DataPoint>();
        }
    }
}
