using System.Collections.Generic;

namespace HTControl.Common.Entities
{
    /// <summary>
    /// The analog outputs a step ramps to before the run goes on.
    /// </summary>
    public class AnalogOutputsSettings
    {
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Ramp time in ms.
        /// </summary>
        public int Time { get; set; }

        /// <summary>
        /// The four outputs AO0–AO3, in that order.
        /// </summary>
        public List<AnalogOutput> AnalogOutputs { get; set; }

        public AnalogOutputsSettings()
        {
            // Left empty: XmlSerializer adds the stored outputs to this list.
            AnalogOutputs = new List<AnalogOutput>();
        }
    }
}
