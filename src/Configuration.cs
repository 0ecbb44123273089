/*
 * Builds a MainConfig from an XML file by walking every node once with a forward-only XmlReader
 * and copying recognised attributes onto a MainConfig whose constructor has already set defaults.
 * Unknown elements are passed over, and a missing file returns the defaults unchanged. The
 * SerialPortConfig element is handed as a subtree to GetSPConfig, which returns the list of port
 * entries. The other elements each give one COUNT attribute, except DEBUG, which gives two flags.
 * MainConfig.Save writes the same element and attribute names, so a saved file loads back through
 * this reader.
 */
using HTControl.SerialPort.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace HTControl
{
    public static class Configuration
    {
        /// <summary>
        /// A bad COUNT on APC, APCPWM or RMSPWM, or a DEBUG flag that bool.Parse rejects, throws
        /// out of this method; LIVEFRAMES and CCM fall back to 10 instead.
        /// </summary>
        public static MainConfig LoadMainConfig(string path)
        {
            MainConfig config = new MainConfig();
            // Without the file, or without a SerialPortConfig element, SPConfiguration stays null,
            // since only that branch assigns it.
            if (File.Exists(path))
            {
                using (XmlReader reader = XmlReader.Create(path))
                {
                    while (reader.Read())
                    {
                        //Read SerialPort configuration
                        if (reader.IsStartElement("SerialPortConfig"))
                        {
                            // ReadSubtree limits GetSPConfig to the SerialPortConfig element and
                            // its children. Disposing the subtree reader leaves the outer reader
                            // on that element's end tag, so the outer loop resumes after it rather
                            // than revisiting the SerialPort elements.
                            using (XmlReader innerReader = reader.ReadSubtree())
                            {
                                config.SPConfiguration = GetSPConfig(innerReader);
                            }
                        }
                        //Read APC configuration
                        if (reader.IsStartElement("APC"))
                        {
                            // Only the COUNT attribute is read and any others are skipped; the
                            // next Read moves from the last attribute on to the following node.
                            while (reader.MoveToNextAttribute())
                            {
                                switch (reader.Name)
                                {
                                    case "COUNT":
                                        {
                                            config.AveragePointCount = int.Parse(reader.Value);
                                            break;
                                        }
                                }
                            }
                        }
                        if (reader.IsStartElement("APCPWM"))
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                switch (reader.Name)
                                {
                                    case "COUNT":
                                        {
                                            config.AveragePWMPointCount = int.Parse(reader.Value);
                                            break;
                                        }
                                }
                            }
                        }

                        if (reader.IsStartElement("RMSPWM"))
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                switch (reader.Name)
                                {
                                    case "COUNT":
                                        {
                                            config.RMSPWM = int.Parse(reader.Value);
                                            break;
                                        }
                                }
                            }
                        }
                        if (reader.IsStartElement("LIVEFRAMES"))
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                switch (reader.Name)
                                {
                                    case "COUNT":
                                        {
                                            // Accepts only 1 to 25; anything else becomes 10. For
                                            // example, COUNT="30" parses but fails the range test
                                            // and becomes 10, and COUNT="x" fails TryParse and
                                            // also becomes 10. Without a LIVEFRAMES element, the
                                            // constructor's 24 stays.
                                            if (!int.TryParse(reader.Value, out config.LIVEFRAMES))
                                            {
                                                config.LIVEFRAMES = 10;
                                            }
                                            else
                                            {
                                                config.LIVEFRAMES = config.LIVEFRAMES > 0
                                                    && config.LIVEFRAMES < 26
                                                    ? config.LIVEFRAMES
                                                    : 10;
                                            }
                                            break;
                                        }
                                }
                            }
                        }
                        if (reader.IsStartElement("CCM"))
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                switch (reader.Name)
                                {
                                    case "COUNT":
                                        {
                                            // byte.TryParse rejects anything outside 0 to 255, so
                                            // COUNT="300" gives 10, and the check below turns a
                                            // parsed 0 into 10, leaving 1 to 255.
                                            if (!byte.TryParse(reader.Value, out config.CCM))
                                            {
                                                config.CCM = 10;
                                            }
                                            else {
                                                config.CCM = config.CCM > 0 ? config.CCM : (byte)10;
                                            }
                                            break;
                                        }
                                }
                            }
                        }
                        //Read DEBUG configuration
                        if (reader.IsStartElement("DEBUG"))
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                switch (reader.Name)
                                {
                                    case "DEBUGMESSAGE":
                                        config.IsDebugMessage = bool.Parse(reader.Value);
                                        break;
                                    case "SPAMBUTTONS":
                                        config.IsSpamButtons = bool.Parse(reader.Value);
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            return config;
        }

        /// <summary>
        /// Reads every SerialPort element in the subtree into a SerialPortConfiguration, taking
        /// NAME as the port name and BAUDRATE and INDEX as integers. An absent attribute leaves
        /// that member as the SerialPortConfiguration constructor set it, and a malformed BAUDRATE
        /// or INDEX makes int.Parse throw up through LoadMainConfig.
        /// </summary>
        private static List<SerialPortConfiguration> GetSPConfig(XmlReader reader)
        {
            List<SerialPortConfiguration> result = new List<SerialPortConfiguration>();
            while (reader.Read())
            {
                if (reader.IsStartElement("SerialPort"))
                {
                    SerialPortConfiguration spc = new SerialPortConfiguration();
                    while (reader.MoveToNextAttribute())
                    {
                        switch (reader.Name)
                        {
                            case "NAME":
                                spc.PortName = reader.Value;
                                break;

                            case "BAUDRATE":
                                spc.BaudRate = int.Parse(reader.Value);
                                break;
                            case "INDEX":
                                spc.Index = int.Parse(reader.Value);
                                break;
                        }
                    }
                    // Keeps a later port from sharing index 0 with the first one. Only result[0]
                    // is compared, so with three entries read with Index 0, the first stays 0 and
                    // both the second and third become 1.
                    if (spc.Index == 0 && result.Count > 0 && result[0].Index == 0)
                    {
                        spc.Index = 1;
                    }
                    result.Add(spc);
                }
            }
            return result;
        }
    }
}
