/*
 * Holds one pressure channel's live reading, its display data and an optimal band for the current
 * step, and raises a change notification from each backing-field setter. The band starts at zero
 * and stays zero until SetOptimalRange derives it from a reference value and Tolerance, or
 * ResetOptimalRange clears it again.
 */
using HTControl.Controls.ViewModels.Common;

namespace HTControl.ViewModels
{
    public class PressureViewModel : ViewModelBase
    {
        private double _curValue;
        private double _optimalStart;
        private double _optimalEnd;
        private bool _isActive;

        public string DisplayName { get; set; }
        public string Comment { get; set; }

        public double CurrentValue
        {
            get { return _curValue; }
            set
            {
                _curValue = value;
                OnPropertyChanged("CurrentValue");
            }
        }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public int Index { get; set; }
        public double Tolerance { get; set; }

        public double OptimalValueStart
        {
            get { return _optimalStart; }
            set
            {
                _optimalStart = value; OnPropertyChanged("OptimalValueStart");

            }
        }

        public double OptimalValueEnd
        {
            get { return _optimalEnd; }
            set
            {
                _optimalEnd = value; OnPropertyChanged("OptimalValueEnd");

            }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value; OnPropertyChanged("IsActive");

            }
        }

        public PressureViewModel()
        {
            _curValue = 0;
            _optimalStart = 0;
            _optimalEnd = 0;
            _isActive = false;
        }

        public void ResetOptimalRange()
        {
            OptimalValueStart = 0;
            OptimalValueEnd = 0;
        }

        public void SetOptimalRange(double optimalValue)
        {
            // Half-width is Tolerance percent of the reference, but never below 1. For example, 50
            // with Tolerance 10 gives 5, and 5 with Tolerance 10 gives 0.5, which is raised to 1.
            double delta = System.Math.Max(((optimalValue * Tolerance) / 100.0), 1.0);

            // The band is clamped to 0..MaxValue and rounded to whole numbers, so 50 ± 5 with
            // MaxValue 100 gives 45..55. Math.Round rounds midpoints to even by default, so 2.5
            // becomes 2.
            OptimalValueStart = System.Math.Round(System.Math.Max(optimalValue - delta, 0));
            OptimalValueEnd = System.Math.Round(System.Math.Min(optimalValue + delta, MaxValue));
        }
    }
}
