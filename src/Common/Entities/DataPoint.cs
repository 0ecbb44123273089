using System.Xml.Serialization;

namespace HTControl.Common.Entities
{
    /// <summary>
    /// One sample of a channel. Stored as attributes to keep result files small.
    /// </summary>
    public class DataPoint
    {
        /// <summary>
        /// In ms from the scenario start.
        /// </summary>
        [XmlAttribute]
        public double Time { get; set; }

        [XmlAttribute]
        public double Value { get; set; }
    }
}
