/*
 * Bindable state for one solenoid under test, covering its display data, measured value, expected
 * value, tolerance and a percent setting. Most setters raise a change notification on every
 * assignment. CurrentPercentValue clamps input to 0–100 and also notifies its derived text.
 * CalculateTest compares CurrentValue with ExpectedTestValue as a percent deviation against
 * Tolerance and stores the outcome in IsTestPassed. ResetToDefaultValue restores the default
 * percent when that default lies in 0–100.
 */
using HTControl.Controls.ViewModels.Common;
using System;
using System.Globalization;
using System.Windows.Input;

namespace HTControl.ViewModels
{
    public class SolenoidViewModel : ViewModelBase
    {
        private string _displayName;
        private bool _isDC;
        private int _index;
        private double _tolerance;
        private double _expectedTestValue;
        private double _currentValue;
        private bool _isTestPassed;
        private double _currentPercentValue;
        private float _maxValue;
        private float _minValue;
        private float _defaultPercentValue;

        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
                OnPropertyChanged("DisplayName");
            }
        }

        /// <summary>
        /// Auto-property with no notification, so bindings do not see changes made after they first
        /// read it.
        /// </summary>
        public bool IsVisible { get; set; }

        public bool IsDC
        {
            get
            {
                return _isDC;
            }
            set
            {
                _isDC = value;
                OnPropertyChanged("IsDC");
            }
        }

        public int Index
        {
            get
            {
                return _index;
            }
            set
            {
                _index = value;
                OnPropertyChanged("Index");
            }
        }

        public double Tolerance
        {
            get
            {
                return _tolerance;
            }
            set
            {
                // Tolerance is the only property that skips notification when the value is
                // unchanged.
                if(_tolerance != value)
                {
                    _tolerance = value;
                    OnPropertyChanged("Tolerance");
                }
            }
        }

        public double ExpectedTestValue
        {
            get
            {
                return _expectedTestValue;
            }
            set
            {
                _expectedTestValue = value;
                OnPropertyChanged("ExpectedTestValue");
            }
        }

        public double CurrentValue
        {
            get
            {
                return _currentValue;
            }
            set
            {
                _currentValue = value;
                OnPropertyChanged("CurrentValue");
            }
        }

        public string CurrentPercentValueText
        {
            get
            {
                // The value is rounded to a whole number and formatted with invariant culture, so
                // 42.6 becomes "43%".
                return CurrentPercentValue.ToString("0", CultureInfo.InvariantCulture) + "%";
            }
        }

        public bool IsTestPassed
        {
            get
            {
                return _isTestPassed;
            }
            set
            {
                _isTestPassed = value;
                OnPropertyChanged("IsTestPassed");
            }
        }

        public double CurrentPercentValue
        {
            get
            {
                return _currentPercentValue;
            }
            set
            {
                // The clamp uses fixed limits of 0 and 100, not MinValue or MaxValue. For example,
                // 120 is stored as 100 and −5 as 0. NaN fails both tests and is stored unchanged.
                if (value < 0)
                {
                    _currentPercentValue = 0;
                }
                else if (value > 100)
                {
                    _currentPercentValue = 100;
                }
                else
                {
                    _currentPercentValue = value;
                }

                OnPropertyChanged("CurrentPercentValue");
                // The text is derived from this value, so it must be notified as well.
                OnPropertyChanged("CurrentPercentValueText");
            }
        }

        public float MaxValue
        {
            get
            {
                return _maxValue;
            }
            set
            {
                _maxValue = value;
                OnPropertyChanged("MaxValue");
            }
        }

        public float MinValue
        {
            get
            {
                return _minValue;
            }
            set
            {
                _minValue = value;
                OnPropertyChanged("MinValue");
            }
        }

        public float DefaultPercentValue
        {
            get
            {
                return _defaultPercentValue;
            }
            set
            {
                _defaultPercentValue = value;
                OnPropertyChanged("DefaultPercentValue");
            }
        }

        /// <summary>
        /// Not run by any setter, so callers must invoke it after updating CurrentValue,
        /// ExpectedTestValue or Tolerance.
        /// </summary>
        public void CalculateTest()
        {
            // double.Epsilon is the smallest positive double, so this checks for an exact zero.
            // That case avoids dividing by zero, and it passes only if CurrentValue is also zero.
            if (Math.Abs(ExpectedTestValue) < double.Epsilon)
            {
                IsTestPassed = Math.Abs(CurrentValue) < double.Epsilon;
            }
            else
            {
                // Relative deviation in percent against the absolute tolerance. For example, with
                // expected 10, tolerance 5 and current 10.4, the deviation is 4, which passes.
                // With current 9.4 it is 6, which fails.
                IsTestPassed = Math.Abs(100.0 * ((CurrentValue - ExpectedTestValue) / ExpectedTestValue)) <= Math.Abs(Tolerance);
            }
        }

        public ICommand ResetToDefaultValue
        {
            get
            {
                // Each read of the property builds a new command. The command argument is ignored.
                return new RelayCommand(arg =>
                {
                    // Written as negated comparisons, so a NaN default passes the check, while any
                    // value below 0 or above 100 leaves the current percent unchanged.
                    if (!(DefaultPercentValue < 0) && !(DefaultPercentValue > 100))
                    {
                        CurrentPercentValue = DefaultPercentValue;
                    }
                });
            }
        }
    }
}
