using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;

namespace HTControl.Common.Entities
{
    /// <summary>
    /// The samples of one run. A result file (*.rslz) is a zip holding this object as the XML
    /// entry EntryName; Configuration.OpenFileResult reads it.
    /// </summary>
    public class TestResult
    {
        internal const string EntryName = "TestResult.xml";

        public DateTime Date { get; set; }
        public List<DataResult> DataResults { get; set; }
        public List<PWMResult> PWMResults { get; set; }

        public TestResult()
        {
            DataResults = new List<DataResult>();
            PWMResults = new List<PWMResult>();
        }

        /// <summary>
        /// Writes the result file over path. Errors are thrown to the caller.
        /// </summary>
        public void SaveToZip(string path)
        {
            using (FileStream file = new FileStream(path, FileMode.Create))
            using (ZipArchive archive = new ZipArchive(file, ZipArchiveMode.Create))
            using (Stream entry = archive.CreateEntry(EntryName).Open())
            {
                new XmlSerializer(typeof(TestResult)).Serialize(entry, this, Configuration.NoNamespaces);
            }
        }
    }
}
