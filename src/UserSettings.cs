/*
 * Keeps the per-index chart colors for pressures and solenoids and persists them as XML with
 * DataContractSerializer. A new instance starts with the sixteen palette colors in both maps.
 * LoadSettings replaces these with the file's contents when it can read them. SaveTo writes the
 * object under the same root name and empty namespace, so LoadSettings can read it back.
 */
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Runtime.Serialization;

namespace HTControl
{
    /// <summary>
    /// The fixed name and empty namespace make the root a plain UserSettings element, matching the
    /// name and namespace SaveTo gives its serializer.
    /// </summary>
    [DataContract(Name = "UserSettings", Namespace="")]
    public class UserSettings
    {
        /// <summary>
        /// For each integer from 0 to 15 store a color for chart drawing
        /// </summary>
        [DataMember(Name = "PressuresColorSettings")]
        public IDictionary<int, Color> PressuresColorSettings { get; set; }

        /// <summary>
        /// For each integer from 0 to 15 store a color for chart drawing
        /// </summary>
        [DataMember(Name = "SolenoidsColorSettings")]
        public IDictionary<int, Color> SolenoidsColorSettings { get; set; }

        public UserSettings()
        {
            Default();
        }

        /// <summary>
        /// Fills keys 0 to 15 in both maps from the same palette, so a pressure series and a
        /// solenoid series with the same index start with the same color.
        /// </summary>
        private void Default() {
            PressuresColorSettings = new Dictionary<int, Color>();
            SolenoidsColorSettings = new Dictionary<int, Color>();
            for (int i = 0; i < 16; ++i) {
                PressuresColorSettings.Add(i, ColorByDefault(i));
                SolenoidsColorSettings.Add(i, ColorByDefault(i));
            }
        }

        public static Color ColorByDefault(int index) {
            return Converters.OxyColorToColor(OxyColorByDefault(index));
        }

        /// <summary>
        /// Same palette as OxyChartsHelper: 0 to 15 each have a named color, and any other index
        /// gets Red.
        /// </summary>
        public static OxyColor OxyColorByDefault(int index) {
            switch (index) {
                case 0:
                    return OxyColors.Green;
                case 1:
                    return OxyColors.Brown;
                case 2:
                    return OxyColors.Gray;
                case 3:
                    return OxyColors.Blue;
                case 4:
                    return OxyColors.Red;
                case 5:
                    return OxyColors.Orange;
                case 6:
                    return OxyColors.Olive;
                case 7:
                    return OxyColors.BurlyWood;
                case 8:
                    return OxyColors.DarkViolet;
                case 9:
                    return OxyColors.Fuchsia;
                case 10:
                    return OxyColors.MediumPurple;
                case 11:
                    return OxyColors.SaddleBrown;
                case 12:
                    return OxyColors.SteelBlue;
                case 13:
                    return OxyColors.MediumOrchid;
                case 14:
                    return OxyColors.MediumSeaGreen;
                case 15:
                    return OxyColors.LightCoral;
                default:
                    return OxyColors.Red;
            }
        }

        public static UserSettings LoadSettings(string path) {
            var userSettings = new UserSettings();
            var serializer = new DataContractSerializer(typeof(UserSettings));
            // A missing file, and a file that fails to open or deserialize, both end in default
            // settings, so callers always get an object. DataContractSerializer builds the loaded
            // object without running the constructor, so its maps hold only what the file holds.
            if (System.IO.File.Exists(path)) {
                try
                {
                    using (var fs = System.IO.File.OpenRead(path))
                    {
                        userSettings = (UserSettings)serializer.ReadObject(fs);
                    }
                }
                catch (Exception)
                {
                    userSettings = new UserSettings();
                }
            }
            return userSettings;
        }

        /// <summary>
        /// Returns 0 on success and 1 when any exception occurs, such as an unwritable path; the
        /// exception itself is not passed on.
        /// </summary>
        public int SaveTo(string path)
        {
            int ret = 0;
            try
            {
                var serializer = new DataContractSerializer(typeof(UserSettings), typeof(UserSettings).Name, "");
                // Encoding.Unicode writes the file as UTF-16, and OmitDuplicates drops namespace
                // declarations already in scope.
                var settings = new System.Xml.XmlWriterSettings() { Indent = true, Encoding = Encoding.Unicode };
                settings.NamespaceHandling = System.Xml.NamespaceHandling.OmitDuplicates;
                using (var writer = System.Xml.XmlWriter.Create(path, settings))
                {
                    serializer.WriteObject(writer, this);
                }
            }
            catch (Exception) {
                ret = 1;
            }
            return ret;
        }
    }
}
