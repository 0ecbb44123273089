using HTControl.SerialPort.Structures;
using System;
using System.Collections.Generic;
using System.Windows;
using HTControl.SerialPort;
namespace HTControl
{
    /// <summary>
    /// Fields start at the values that LoadMainConfig keeps when the file or an element is missing.
    /// </summary>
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
        /// LIVEFRAMES is assigned twice; the last assignment, 24, is the one that holds.
        /// </summary>
        public MainConfig()
        {
            CCM = (byte)10;
            LIVEFRAMES = 10;
            RMSPWM = 10;
            AveragePointCount = 10;
            AveragePWMPointCount = 10;
            LIVEFRAMES = 24;
        }

        public bool Save(String path)
        {
            return true;
        }

        
    }
}
