using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;

namespace HTControl.Common.Entities
{
    /// <summary>
    /// Reads profile and result files.
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// Keeps the xsi/xsd declarations out of the files written.
        /// </summary>
        internal static readonly XmlSerializerNamespaces NoNamespaces = CreateNoNamespaces();

        private static XmlSerializerNamespaces CreateNoNamespaces()
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            return namespaces;
        }

        /// <summary>
        /// The profile stored at path (*.prfl); null when the file can't be read.
        /// </summary>
        public static GearBoxProfile OpenProfile(string path)
        {
            try
            {
                using (FileStream file = File.OpenRead(path))
                {
                    return (GearBoxProfile)new XmlSerializer(typeof(GearBoxProfile)).Deserialize(file);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The result stored at path (*.rslz); null when the file can't be read.
        /// </summary>
        public static TestResult OpenFileResult(string path)
        {
            try
            {
                using (FileStream file = File.OpenRead(path))
                using (ZipArchive archive = new ZipArchive(file, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry entry = archive.GetEntry(TestResult.EntryName);
                    if (entry == null) return null;
                    using (Stream stream = entry.Open())
                    {
                        return (TestResult)new XmlSerializer(typeof(TestResult)).Deserialize(stream);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
