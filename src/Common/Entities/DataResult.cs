using System.Collections.Generic;

namespace HTControl.Common.Entities
{
    /// <summary>
    /// The samples of one pressure channel.
    /// </summary>
    public class DataResult : IMeasureResult
    {
        public int Index { get; set; }
        public List<DataPoint> Result { get; set; }

        /// <summary>
        /// For XmlSerializer.
        /// </summary>
        public DataResult() : this(0)
        {
        }

        public DataResult(int index)
        {
            Index = index;
            Result = new List<DataPoint>();
        }
    }
}
