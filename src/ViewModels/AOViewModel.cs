/*
 * Models four analog output values for data binding and turns them into device commands. Each
 * AOViewModel raises PropertyChanged when its value is set, and AOViewModelSummary listens to all
 * four and folds those notifications into a single ValueChanged event. CommandToSend packs AO0 and
 * AO1, and CommandToSend2 packs AO2 and AO3, through Commands.AOCommand after scaling each value
 * into the range 0 to ChannelResolution.
 */
using HTControl.SerialPort;
using System;

namespace HTControl.ViewModels
{
    public class AOViewModel : Controls.ViewModels.Common.ViewModelBase
    {
        private AOViewModelSummary _parent;
        public int Index { get; set; }
        double _currentValue = default(double);
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged,
        /// so each set reaches the summary's ValueChanged.
        /// </summary>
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
        private AOViewModel() : base()
        {
            _currentValue = 0;
        }

        /// <summary>
        /// Index is this output's position, 0 to 3, as assigned by AOViewModelSummary.
        /// </summary>
        public AOViewModel(AOViewModelSummary parent, int index):this()
        {
            Index = index;
            _parent = parent;
        }
    }

    public class AOViewModelSummary : Controls.ViewModels.Common.ViewModelBase
    {
        private AOViewModel _vAO0;
        private AOViewModel _vAO1;
        private AOViewModel _vAO2;
        private AOViewModel _vAO3;
        private AppViewModel _parent;
        public AOViewModel AO0 { get { return _vAO0; } set { _vAO0 = value; OnPropertyChanged("AO0"); } }
        public AOViewModel AO1 { get { return _vAO1; } set { _vAO1 = value; OnPropertyChanged("AO1"); } }
        public AOViewModel AO2 { get { return _vAO2; } set { _vAO2 = value; OnPropertyChanged("AO2"); } }
        public AOViewModel AO3 { get { return _vAO3; } set { _vAO3 = value; OnPropertyChanged("AO3"); } }

        /// <summary>
        /// Attaches one handler per output. Calling this twice without UnSubscribeToValuesChanged
        /// in between would attach each handler twice and double each ValueChanged.
        /// </summary>
        private void SubscribeToValuesChanged() {
            _vAO0.PropertyChanged += _vAO_PropertyChanged;
            _vAO1.PropertyChanged += _vAO_PropertyChanged;
            _vAO2.PropertyChanged += _vAO_PropertyChanged;
            _vAO3.PropertyChanged += _vAO_PropertyChanged;
        }

        private void UnSubscribeToValuesChanged()
        {
            _vAO0.PropertyChanged -= _vAO_PropertyChanged;
            _vAO1.PropertyChanged -= _vAO_PropertyChanged;
            _vAO2.PropertyChanged -= _vAO_PropertyChanged;
            _vAO3.PropertyChanged -= _vAO_PropertyChanged;
        }

        /// <summary>
        /// Sets several outputs with a single notification. Handlers are detached first, so the
        /// four setters raise nothing to ValueChanged listeners; then one ValueChanged is raised
        /// and the handlers are reattached. A null argument leaves that output's value as it was,
        /// though ValueChanged still fires.
        /// </summary>
        public void SetAllValues(double? value1, double? value2, double? value3, double? value4) {
            UnSubscribeToValuesChanged();
            if (value1 != null) AO0.CurrentValue = (double)value1;
            if (value2 != null) AO1.CurrentValue = (double)value2;
            if (value3 != null) AO2.CurrentValue = (double)value3;
            if (value4 != null) AO3.CurrentValue = (double)value4;
            OnValueChanged(EventArgs.Empty);
            SubscribeToValuesChanged();
        }

        private AOViewModelSummary() : base() { }
        public AOViewModelSummary(AppViewModel parent): base() {
            _parent = parent;
            _vAO0 = new AOViewModel(this, 0);
            _vAO1 = new AOViewModel(this, 1);
            _vAO2 = new AOViewModel(this, 2);
            _vAO3 = new AOViewModel(this, 3);
            SubscribeToValuesChanged();
        }

        public event EventHandler ValueChanged;
        protected virtual void OnValueChanged(EventArgs e)
        {
            ValueChanged?.Invoke(this, e);
        }

        private void _vAO_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only CurrentValue changes are forwarded, compared without regard to case.
            if (e.PropertyName.Equals(@"CurrentValue", StringComparison.InvariantCultureIgnoreCase)) {
                OnValueChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Passes through the parent view model's command, so bindings on this summary reach it.
        /// </summary>
        public System.Windows.Input.ICommand SendAOValuesCommand { get { return _parent.SendAOValuesCommand; } }

        /// <summary>
        /// Maps a value of 0 to 10 linearly onto 0 to 4095, clamps values outside that range, and
        /// truncates any fraction in the cast. For example, 5.0 gives 2047.5 and becomes 2047, 12.0
        /// gives 4914 and is clamped to 4095, and -1.0 becomes 0.
        /// </summary>
        public byte[] CommandToSend() {
            double firstScaled = AO0.CurrentValue / 10.0 * Constants.ChannelResolution;

            double secondScaled = AO1.CurrentValue / 10.0 * Constants.ChannelResolution;

            ushort first = firstScaled < 0 ? (ushort)0 : (firstScaled > Constants.ChannelResolution ? (ushort)Constants.ChannelResolution : (ushort)firstScaled);
            ushort second = secondScaled < 0 ? (ushort)0 : (secondScaled > Constants.ChannelResolution ? (ushort)Constants.ChannelResolution : (ushort)secondScaled);

            return Commands.AOCommand(first, second);
        }

            /// <summary>
            /// Same scaling and clamping as CommandToSend, applied to AO2 and AO3.
            /// </summary>
            public byte[] CommandToSend2()
        {
            double firstScaled = AO2.CurrentValue / 10.0 * Constants.ChannelResolution;

            double secondScaled = AO3.CurrentValue / 10.0 * Constants.ChannelResolution;

            ushort first = firstScaled < 0 ? (ushort)0 : (firstScaled > Constants.ChannelResolution ? (ushort)Constants.ChannelResolution : (ushort)firstScaled);
            ushort second = secondScaled < 0 ? (ushort)0 : (secondScaled > Constants.ChannelResolution ? (ushort)Constants.ChannelResolution : (ushort)secondScaled);

            return Commands.AOCommand(first, second);
        }
    }
}
