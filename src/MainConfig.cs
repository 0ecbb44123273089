/*
 * Holds the settings that Configuration.LoadMainConfig reads from XML, and Save writes them back
 * in the layout that reader expects. Fields are public and mutable, and the constructor's values
 * stand for any element the file leaves out.
 */
using HTControl.SerialPort.Structures;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Xml;
using HTControl.SerialPort;
namespace HTControl
{
    public class MainConfig
    {
        public List<SerialPortConfiguration> SPConfiguration;
        public int AveragePointCount;
        public int AveragePWMPointCount;
        public bool IsDebugMessage;
        public bool IsSpamButtons;

        public int RMSPWM;

        public byte CCM;

        public int LIVEFRAMES;

        /// <summary>
        /// Defaults for elements missing from the file. SPConfiguration is left null, and
        /// LIVEFRAMES starts at 24, while an out-of-range LIVEFRAMES attribute is loaded as 10.
        /// </summary>
        public MainConfig()
        {
            CCM = 10;
            RMSPWM = 10;
            AveragePointCount = 10;
            AveragePWMPointCount = 10;
            LIVEFRAMES = 24;
        }

        /// <summary>
        /// Writes the elements and attributes that Configuration.LoadMainConfig reads; false when
        /// the file cannot be written.
        /// </summary>
        public bool Save(String path)
        {
            try
            {
                using (XmlWriter writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
                {
                    writer.WriteStartElement("MainConfiguration");
                    writer.WriteStartElement("SerialPortConfig");
                    // A null port list writes an empty SerialPortConfig element, which loads back
                    // as an empty list.
                    foreach (SerialPortConfiguration spc in SPConfiguration ?? new List<SerialPortConfiguration>())
                    {
                        writer.WriteStartElement("SerialPort");
                        writer.WriteAttributeString("NAME", spc.PortName);
                        // Invariant culture gives the same digits on any machine.
                        writer.WriteAttributeString("BAUDRATE", spc.BaudRate.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("INDEX", spc.Index.ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    WriteCount(writer, "APC", AveragePointCount);
                    WriteCount(writer, "APCPWM", AveragePWMPointCount);
                    WriteCount(writer, "RMSPWM", RMSPWM);
                    WriteCount(writer, "LIVEFRAMES", LIVEFRAMES);
                    WriteCount(writer, "CCM", CCM);
                    writer.WriteStartElement("DEBUG");
                    // bool.ToString gives True or False, both of which bool.Parse in the loader
                    // accepts.
                    writer.WriteAttributeString("DEBUGMESSAGE", IsDebugMessage.ToString());
                    writer.WriteAttributeString("SPAMBUTTONS", IsSpamButtons.ToString());
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure, such as an unwritable path, is reported only as false; no exception
                // leaves Save.
                return false;
            }
        }

        /// <summary>
        /// Writes an element holding only a COUNT attribute, the shape LoadMainConfig looks for;
        /// the byte CCM widens to int to fit this signature.
        /// </summary>
        private static void WriteCount(XmlWriter writer, string element, int count)
        {
            writer.WriteStartElement(element);
            writer.WriteAttributeString("COUNT", count.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        
    }
}
