/*
 * Holds a named time range in seconds and formats it as minutes and seconds.
 */
using HTControl.Controls.ViewModels.Common;
using System;

namespace HTControl.ViewModels
{
    public class TimeRangeViewModel : ViewModelBase
    {
        public float TimeStart { get; set; }
        public float TimeEnd { get; set; }
        public string GearName { get; set; }

        public string ResultString
        {
            get
            {
                // Hours are dropped by the mm format, so 3700 seconds shows as 01:40.00.
                return $": {TimeSpan.FromSeconds(TimeStart).ToString(@"mm\:ss\.ff")} - {TimeSpan.FromSeconds(TimeEnd).ToString(@"mm\:ss\.ff")}";
            }
        }       
    }
}
