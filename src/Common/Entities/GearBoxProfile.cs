using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace HTControl.Common.Entities
{
    /// <summary>
    /// A transmission's channels and test scenario. A profile file (*.prfl) is this object as XML;
    /// Configuration.OpenProfile reads it.
    /// </summary>
    public class GearBoxProfile
    {
        public string Name { get; set; }

        /// <summary>
        /// Sent to both boards by the negative/positive command.
        /// </summary>
        public bool IsNegative { get; set; }

        public List<Pressure> Pressures { get; set; }
        public List<Solenoid> Solenoids { get; set; }
        public HTCTestScenario MainTestScenario { get; set; }

        public GearBoxProfile()
        {
            Pressures = new List<Pressure>();
            Solenoids = new List<Solenoid>();
            MainTestScenario = new HTCTestScenario();
        }

        /// <summary>
        /// Writes the profile over path. Errors are thrown to the caller.
        /// </summary>
        public void Save(string path)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                new XmlSerializer(typeof(GearBoxProfile)).Serialize(writer, this, Configuration.NoNamespaces);
            }
        }
    }
}
