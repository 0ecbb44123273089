using System;
using System.IO;

namespace HTControl.Common
{
    /// <summary>
    /// Appends time-stamped lines to a text file.
    /// </summary>
    public class Logger
    {
        private readonly string _path;

        public Logger(string path)
        {
            _path = path;
        }

        /// <summary>
        /// A failed write is swallowed: logging never stops the program.
        /// </summary>
        public void Write(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.AppendAllText(_path, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
            catch (Exception)
            {
            }
        }
    }
}
