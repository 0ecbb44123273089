/*
 * Holds application-wide names, file paths and numeric limits shared across the program.
 */
using OxyPlot;
using System;

namespace HTControl
{
    public static class Constants
    {
        public static string AppName = "HTControl";
        public static string UserSettingsFileName = "user.conf";
        public static string ErrorLogFileName = "ErrorLog.txt";

        /// <summary>
        /// Both paths are rebuilt on every read from the per-user local application data folder, so
        /// a changed AppName or ErrorLogFileName takes effect at once. Neither getter creates the
        /// folder.
        /// </summary>
        public static string UserAppFolderPath {
            get
            {
                return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    AppName
                );
            }
        }

        public static string UserErrorLogPath
        {
            get
            {
                return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    AppName,
                    ErrorLogFileName
                );
            }
        }

        public const double MinSegmentLength = 10d;
        public const LineJoin LineJoin = OxyPlot.LineJoin.Miter;
        public const int ChannelsDataPeriod = 2;
        public const int PWMDataPeriod = 10;
        /// <summary>
        /// Full-scale value that AOViewModelSummary clamps its scaled analog outputs to.
        /// </summary>
        public const double ChannelResolution = 4095.0;
        public const double PWMResolution = 4095.0;
    }
}
