/*
 * Backs the work page by mirroring state held by a parent AppViewModel and forwarding most
 * commands to it. When the parent reports a new transmission, the pressure and solenoid lists are
 * rebuilt from that profile. When it reports a new step, pressure highlights are set from a
 * bitmask and optimal bands from averaged reference data. Manual solenoid commands clamp the
 * edited duty and send all sixteen duty slots through the serial worker. LoadCurrentProfile turns
 * solenoids off, then sends profile configuration and the step table to both serial ports on a
 * background thread, with fixed pauses between sends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using HTControl.Common;
using HTControl.Common.Entities;
using HTControl.Controls.ViewModels.Common;
using HTControl.SerialPort;
using HTControl.SerialPort.Interfaces;

namespace HTControl.ViewModels
{
    /// <summary>
    /// The parent and the serial worker are shared with the rest of the program. This class keeps
    /// only view collections and UI flags of its own.
    /// </summary>
    public class WorkPageViewModel : ViewModelBase, IPageViewModel
    {
        private ObservableCollection<SolenoidViewModel> _currentSolenoids;
        private ObservableCollection<PressureViewModel> _currentPressures;
        private GlobalMessageViewModel _infoMessage;
        private bool _isDirtyProfile;
        private bool _isTestSolenoidMode;
        private bool _isOpenDocButtonEnabled;
        private bool _isShowSpamButtons;
        private bool _isManualCurrentsControlEnabled;
        private bool _serialPort1IsOpen;
        private bool _serialPort2IsOpen;
        private bool _isManualDown;
        private bool _isManualUp;
        private ISPWorker _spWorker;
        private HTCTestScenario _currentScenario;
        private string _stepName;
        private uint _solenoidShiftValue;
        private readonly AppViewModel _parent;
        private bool _isWorking;

        /// <summary>
        /// This is read through the parent, and its change notification is raised by
        /// _parent_PropertyChanged when WorkMode changes.
        /// </summary>
        public bool IsAutoModeOn
        {
            get { return _parent.IsAutoModeOn; }
        }
        public ButtonViewModel StartTestButton { get; set; }
        public ButtonViewModel StopTestButton { get; set; }
        public ButtonViewModel SelectTransmissionButton { get; set; }
        public ButtonViewModel SelectModeButton { get; set; }
        public ButtonViewModel ReportsButton { get; set; }
        public GlobalMessageViewModel InfoMessage
        {
            get { return _infoMessage; }
            set { _infoMessage = value; OnPropertyChanged("InfoMessage"); }
        }
        public bool IsDirtyProfile
        {
            get { return _isDirtyProfile; }
            set { _isDirtyProfile = value; OnPropertyChanged("IsDirtyProfile"); }
        }
        public bool IsTestSolenoidMode
        {
            get { return _isTestSolenoidMode; }
            set { _isTestSolenoidMode = value; OnPropertyChanged("IsTestSolenoidMode"); }
        }
        public bool IsOpenDocButtonEnabled
        {
            get { return _isOpenDocButtonEnabled; }
            set { _isOpenDocButtonEnabled = value; OnPropertyChanged("IsOpenDocButtonEnabled"); }
        }
        /// <summary>
        /// The setter raises nothing, so _parent_PropertyChanged raises "IsManualMode" itself after
        /// assigning it.
        /// </summary>
        public bool IsManualMode { get; set; }
        public WorkMode CurrentWorkMode
        {
            get { return _parent.WorkMode; }
        }

        public bool IsShowSpamButtons
        {
            get { return _isShowSpamButtons; }
            set {
                _isShowSpamButtons = value; 
                OnPropertyChanged("IsShowSpamButtons"); }
        }

        public bool IsManualCurrentsControlEnabled
        {
            get { return _isManualCurrentsControlEnabled; }
            set {
                _isManualCurrentsControlEnabled = value;
                OnPropertyChanged("IsManualCurrentsControlEnabled"); }
        }

        public bool SerialPort1IsOpen
        {
            get { return _serialPort1IsOpen; }
            set { _serialPort1IsOpen = value; OnPropertyChanged("SerialPort1IsOpen"); }
        }

        public bool SerialPort2IsOpen
        {
            get { return _serialPort2IsOpen; }
            set { _serialPort2IsOpen = value; OnPropertyChanged("SerialPort2IsOpen"); }
        }

        public bool IsManualDown
        {
            get { return _isManualDown; }
            set { _isManualDown = value; OnPropertyChanged("IsManualDown"); }
        }

        public bool IsManualUp
        {
            get { return _isManualUp; }
            set { _isManualUp = value; OnPropertyChanged("IsManualUp"); }
        }

        public HTCTestScenario CurrentScenario
        {
            get { return _currentScenario; }
            set
            {
                _currentScenario = value;
                OnPropertyChanged("CurrentScenario");
            }
        }

        public int DataUniColums { get; set; }

        /// <summary>
        /// The getter shows "-" when there is no step, or while working with the worker's negative
        /// time counter set; otherwise it returns the name last assigned.
        /// </summary>
        public string StepName
        {
            get
            {
                if (CurrentStep == null || (IsWorking && _spWorker.IsNegativeTimeCounter))
                    return "-";
                return _stepName;
            }
            set
            {
                _stepName = value;
                OnPropertyChanged("StepName");
            }
        }

        /// <summary>
        /// Values are clamped to 1..100, so 0 stores 1 and 250 stores 100. The constructor starts
        /// it at 10, and it is the step used by the increase and decrease commands.
        /// </summary>
        public uint SolenoidShiftValue
        {
            get { return _solenoidShiftValue; }
            set
            {
                if (value < 1) _solenoidShiftValue = 1;
                else
                if (value > 100) _solenoidShiftValue = 100;
                else
                     _solenoidShiftValue = value;
                OnPropertyChanged("SolenoidShiftValue");
            }
        }

        public GearBoxProfile CurrentTransmission
        {
            get { return _parent.CurrentTransmission; }
        }

        public string CurrentTransmissionName
        {
            get
            {
                if (CurrentTransmission != null)
                    return CurrentTransmission.Name;
                // This placeholder text is shown when no transmission is selected.
                return "NONE";
            }
        }

        public string WorkModeName
        {
            get
            {
                // An empty name is shown until a transmission is selected, even though a work mode
                // exists.
                if (_parent.CurrentTransmission == null) return string.Empty;
                return _parent.WorkModeName;
            }
        }
      
        public ObservableCollection<SolenoidViewModel> CurrentSolenoids
        {
            get { return _currentSolenoids; }
            set
            {
                _currentSolenoids = value;
                OnPropertyChanged("CurrentSolenoids");
            }
        }

        public ObservableCollection<PressureViewModel> CurrentPressures
        {
            get { return _currentPressures; }
            set
            {
                _currentPressures = value;
                OnPropertyChanged("CurrentPressures");
            }
        }

        public Step CurrentStep
        {
            get { return _parent.CurrentStep; }
        }

        public AOViewModelSummary AOVM
        {
            get
            {
                // Returns the parent's AO summary, or null when there is no parent.
                if (_parent == null) return null;
                return _parent.AOControlViewModel;
            }
        }

        /// <summary>
        /// The parent must be non-null, because its events and commands are used right away. Only
        /// the transmission selection button starts enabled; the others are created disabled.
        /// </summary>
        public WorkPageViewModel(AppViewModel parent, ISPWorker spworker)
        {
            DataUniColums = 6;
            _currentSolenoids = new ObservableCollection<SolenoidViewModel>();
            _currentPressures = new ObservableCollection<PressureViewModel>();
            _solenoidShiftValue = 10;
            _spWorker = spworker;
            _parent = parent;
            _parent.PropertyChanged += _parent_PropertyChanged;

            _infoMessage = new GlobalMessageViewModel();
            _infoMessage.IsVisible = false;
            _infoMessage.MessageText = string.Empty;
            // The continue button of the info panel runs the parent's command, so handling stays
            // in the parent.
            _infoMessage.ContinueButtonCommand =  _parent.ContinueInfoMessageButtonPressedCommand;

            StartTestButton = new ButtonViewModel()
            {
                Text = "START",
                IsEnabled = false,
                IsVisible = true,
                Command = _parent.StartTestCommand
            };

            StopTestButton = new ButtonViewModel()
            {
                Text = "STOP",
                IsEnabled = false,
                IsVisible = true,
                Command = _parent.StopTestCommand
            };

            SelectTransmissionButton = new ButtonViewModel()
            {
                Text = "SELECT TRANSMISSION",
                IsEnabled = true,
                IsVisible = true,
                Command = _parent.ShowTransmissionSelection
            };

            SelectModeButton = new ButtonViewModel()
            {
                Text = "SELECT MODE",
                IsEnabled = false,
                IsVisible = true,
                Command = _parent.ShowModeSelection
            };

            ReportsButton = new ButtonViewModel()
            {
                Text = "REPORTS",
                IsEnabled = false,
                IsVisible = true,
                Command = ShowReportsPage
            };
        }

        /// <summary>
        /// Each block tests one property name with an exact, case-sensitive comparison. The blocks
        /// are separate ifs, and each notification matches at most one of them.
        /// </summary>
        private void _parent_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("CurrentTransmission"))
            {
                // Both rebuilds read CurrentTransmission without a null check, so this expects the
                // new transmission to be non-null.
                UpdatePressureList();
                UpdateSolenoidViewModel();
                OnPropertyChanged("CurrentTransmission");
                OnPropertyChanged("CurrentTransmissionName");
            }
            if (e.PropertyName.Equals("WorkMode"))
            {
                IsManualMode = (_parent.WorkMode == WorkMode.Manual);
                OnPropertyChanged("IsManualMode");
                OnPropertyChanged("CurrentWorkMode");
                OnPropertyChanged("WorkModeName");
                OnPropertyChanged("IsAutoModeOn");
            }

            if (e.PropertyName.Equals("CurrentStep"))
            {
                OnPropertyChanged("CurrentStep");



                // The "-" test here uses the parent's IsStepLiveUpdate flag, while the StepName
                // getter uses IsWorking. Either one can hide the stored name.
                if (CurrentStep == null || (_parent.IsStepLiveUpdate && _spWorker.IsNegativeTimeCounter))
                    StepName = "-";
                else
                    StepName = CurrentStep.PeriodName;

                if (_parent.CurrentStep != null)
                {
                   // Bit i of PressureHighlightSettings marks the pressure whose Index is i as
                   // active. For example, settings 0x5 activate pressures 0 and 2 and deactivate
                   // the rest.
                   var bitarray = new BitVector32((int)_parent.CurrentStep.PressureHighlightSettings);
                    var masks = new int[16];
                    masks[0] = BitVector32.CreateMask();  // Creates first mask = 0x00000001
                    // Each mask is the next higher bit, giving 0x1, 0x2, 0x4 and so on up to
                    // 0x8000.
                    for (int i = 1; i < 16; i++)          // Creates rest of the masks
                        masks[i] = BitVector32.CreateMask(masks[i-1]);

                    for (var i = 0; i < 16; i++)
                    {
                        // Pressures with an Index outside 0..15 are never visited and keep their
                        // previous IsActive value.
                        var target =
                            CurrentPressures.FirstOrDefault(t => t.Index == i);
                        if (target != null)
                            target.IsActive = bitarray[masks[i]];
                    }
                }
                else
                {
                    // With no step, every highlight is cleared.
                    foreach (var prescurrent in CurrentPressures)
                    {
                        prescurrent.IsActive = false;
                    }

                }

                // Bands are only derived with a current step, non-empty averaged master results
                // and a mode other than EPILOG. In every other case all bands are zeroed.
                if (_parent.CurrentStep != null && _parent.AverageMasterDataResults != null && _parent.AverageMasterDataResults.Count > 0 && _parent.WorkMode != WorkMode.EPILOG)
                {
                    ushort curIndex = _parent.CurrentStep.Index;
                    // This assumes a transmission with a main scenario is loaded, and looks up the
                    // step's time by its Index.
                    var times = CurrentTransmission.MainTestScenario.GetStepTimesArray();
                    long timeVal = -1;
                    // A step index past the end of the times array resets all bands. The return
                    // only ends this handler, because this is its last block.
                    if (times.Length > curIndex)
                    {
                        timeVal = times[curIndex];

                        // ToList iterates a snapshot of the collection.
                        foreach (var pres in CurrentPressures.ToList())
                        {
                            // Each pressure looks up the first averaged series with the same
                            // Index. For example, step 3 with times[3] = 1200 and a point (1200,
                            // 50) gives Tolerance 10 a band of 45..55.
                            var currentResult = _parent.AverageMasterDataResults.Where(t => t.Index == pres.Index).Select(t => t.Result).FirstOrDefault();
                            
                            if (currentResult != null)
                            {
                                var newpoint = currentResult.FirstOrDefault(t =>t.Time == (timeVal));
                                // Only a point whose Time equals the step time exactly is used. If
                                // the series has no such point, the pressure keeps its previous
                                // band.
                                if (newpoint != null)
                                {
                                    pres.SetOptimalRange(newpoint.Value);
                                }
                            }
                            else
                            {
                                // A pressure without a reference series gets a zero band.
                                pres.ResetOptimalRange();
                            }
                        }
                    }
                    else
                    {
                        ResetOptimalRange();
                        return;
                    }
                }
                else
                {
                    ResetOptimalRange();
                }



            }
        }

        /// <summary>
        /// Zeroes the band of every pressure. It is also called from the step handler when no band
        /// can be derived.
        /// </summary>
        public void ResetOptimalRange()
        {
            foreach (var pr in CurrentPressures.ToList())
            {
                pr.ResetOptimalRange();
            }
        }

        /// <summary>
        /// Copies the current step's percent values into both the current and default value of each
        /// matching solenoid view. A solenoid missing from the step gets 0. Nothing happens without
        /// a profile or step, and nothing is sent to the device here.
        /// </summary>
        public void UpdateSolenoidsDutyValues()
        {
            var profile = _parent.CurrentTransmission;
            if (profile != null)
            {
                if (CurrentStep != null)
                    foreach (var sol in profile.Solenoids.ToList())
                    {
                        var targetview =
                            CurrentSolenoids.FirstOrDefault(t => t.Index == sol.Index);
                        if (targetview != null)
                        {
                            var solval =
                                CurrentStep.SolenoidPercentValues.FirstOrDefault(
                                    t => t.Index == sol.Index);
                            if (solval != null)
                            {
                                targetview.CurrentPercentValue = targetview.DefaultPercentValue =
                                    solval.PercentValue;
                            }
                            else
                            {
                                targetview.CurrentPercentValue = targetview.DefaultPercentValue = 0;
                            }
                        }
                    }
            }
        }

        public bool IsWorking
        {
            get { return _isWorking; }
            set {_isWorking = value;
                OnPropertyChanged("IsWorking");}
        }

        private void UpdateSolenoidViewModel()
        {
            // The handler is detached before clearing, so each live solenoid view carries exactly
            // one subscription to this page.
            foreach (var oldsol in CurrentSolenoids)
            {
                oldsol.PropertyChanged -= Sol_PropertyChanged;
            }

            CurrentSolenoids.Clear();

            foreach (Solenoid solenoid in CurrentTransmission.Solenoids)
            {
                var vvm = new SolenoidViewModel()
                {
                    DisplayName = solenoid.DisplayName,
                    MaxValue = solenoid.MaxPWM,
                    Index = solenoid.Index,
                    Tolerance = solenoid.Tolerance,
                    ExpectedTestValue = solenoid.ExpectedTestValue,
                    IsDC = solenoid.IsDC
                };
                // Tolerance edits on any view mark the profile as dirty through
                // Sol_PropertyChanged.
                vvm.PropertyChanged += Sol_PropertyChanged;
                CurrentSolenoids.Add(vvm);
            }
        }

        private void Sol_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property name is compared case-insensitively here, unlike the parent handler.
            if (e.PropertyName.Equals("Tolerance", StringComparison.InvariantCultureIgnoreCase))
            {
                IsDirtyProfile = true;
            }
        }

        public async Task LoadCurrentProfile(List<Step> actualSteps)
        {
            // Throws when no transmission is loaded.
            if (CurrentTransmission == null) throw new ArgumentException();

            // More than five pressures are split over two rows, half rounded up, so 7 pressures
            // give 4 columns and 6 give 3. Five or fewer use one column each.
            if (_parent.CurrentTransmission.Pressures.Count > 5)
            {
                DataUniColums = (int)Math.Ceiling(_parent.CurrentTransmission.Pressures.Count / 2.0);
                OnPropertyChanged("DataUniColums");
            }
            else
            {
                DataUniColums = _parent.CurrentTransmission.Pressures.Count;
                OnPropertyChanged("DataUniColums");
            }
   
            // The device is only configured when the profile has pressures, solenoids and a main
            // scenario; otherwise only the column count changes.
            if (CurrentTransmission.Pressures.Count > 0 && CurrentTransmission.Solenoids.Count > 0 && CurrentTransmission.MainTestScenario != null)
            {
                // Solenoids are turned off and given 200 ms before the configuration is sent. A
                // further 500 ms after sending passes before the returned task completes.
                SetAllSolenoidsOff(null);
                 await Task.Delay(200);
     
                // Task.Run keeps the Thread.Sleep pauses during the configuration and step sends
                // off the calling thread. The step table goes out 100 ms after the configuration.
                await Task.Run(() =>
                                     {
                                         SendConfigToDevice(_spWorker, _parent.CurrentTransmission, _parent.CurrentMainConfig);
                                         Thread.Sleep(100);
                                         SendStepsRangeToDevice(_spWorker, actualSteps);

                                     });


                await Task.Delay(500);
            }
        }

       /// <summary>
       /// Sends the same solenoid list to serial port 1 with second arguments 0 and 4, and to port
       /// 2 with 8 and 12, each as a config command and a frequency command. It then sends the
       /// profile's IsNegative flag and the main config's CCM value to both ports, in this fixed
       /// order.
       /// </summary>
       private static void SendConfigToDevice(ISPWorker spWorker, GearBoxProfile profile, MainConfig mConfig)
        {

            spWorker.SendComandSerial1(Commands.SolenoidsConfigCommand(profile.Solenoids, 0, 'i'));
            spWorker.SendComandSerial1(Commands.SolenoidsConfigCommand(profile.Solenoids, 4, 'j'));
            spWorker.SendComandSerial1(Commands.SolenoidFrequencyCommand(profile.Solenoids, 0, 'h'));
            spWorker.SendComandSerial1(Commands.SolenoidFrequencyCommand(profile.Solenoids, 4, 'H'));

            spWorker.SendComandSerial2(Commands.SolenoidsConfigCommand(profile.Solenoids, 8, 'i'));
            spWorker.SendComandSerial2(Commands.SolenoidsConfigCommand(profile.Solenoids, 12, 'j'));
            spWorker.SendComandSerial2(Commands.SolenoidFrequencyCommand(profile.Solenoids, 8, 'h'));
            spWorker.SendComandSerial2(Commands.SolenoidFrequencyCommand(profile.Solenoids, 12, 'H'));

            spWorker.SendComandSerial1(Commands.NegativePositiveCommand(profile.IsNegative));
            spWorker.SendComandSerial2(Commands.NegativePositiveCommand(profile.IsNegative));

            spWorker.SendComandSerial1(Commands.CCMCommand(mConfig.CCM));

            spWorker.SendComandSerial2(Commands.CCMCommand(mConfig.CCM));
        }

        /// <summary>
        /// A null or empty list, or one with 612 or more steps, sends nothing and raises no error.
        /// Each step i sends its P1 command to port 1 and its P2 command to port 2, tagged with i,
        /// followed by a 40 ms pause. So 100 steps spend about 4 s in pauses.
        /// </summary>
        public static void SendStepsRangeToDevice(ISPWorker spWorker, List<Step> steps)
        {
           
            if (steps != null && steps.Count > 0 && steps.Count < 612)
            {
               
                for (var i = 0; i < steps.Count; i++)
                {
                    spWorker.SendComandSerial1(steps[i].CommandP1((ushort)i));
                    spWorker.SendComandSerial2(steps[i].CommandP2((ushort)i));
                    Thread.Sleep(40);
                }

                // After the table, StopStep commands with the fixed numbers 649, 650 and 651 go to
                // both ports, 40 ms apart.
                spWorker.SendComandSerial1(Commands.StopStep(649));
                spWorker.SendComandSerial2(Commands.StopStep(649));
                Thread.Sleep(40);

                spWorker.SendComandSerial1(Commands.StopStep(650));
                spWorker.SendComandSerial2(Commands.StopStep(650));
                Thread.Sleep(40);

                spWorker.SendComandSerial1(Commands.StopStep(651));
                spWorker.SendComandSerial2(Commands.StopStep(651));
               
            }
        }

        #region solenoids controls logic
        /// <summary>
        /// Ignores a parameter that is not a SolenoidViewModel, or a call made with no transmission
        /// loaded. Otherwise it adds SolenoidShiftValue, which is 1..100.
        /// </summary>
        private void IncreaseSolenoidValue(object param)
        {
            SolenoidViewModel solenoid = param as SolenoidViewModel;
            if (solenoid == null)
                return;
            if (_parent.CurrentTransmission == null)
                return;
            ChangeSolenoidValue(solenoid, SolenoidShiftValue);
        }

        private void DecreaseSolenoidValue(object param)
        {
            SolenoidViewModel solenoid = param as SolenoidViewModel;
            if (solenoid == null)
                return;
            if (_parent.CurrentTransmission == null)
                return;
            ChangeSolenoidValue(solenoid, -1 * SolenoidShiftValue);
        }

        /// <summary>
        /// A shift of -100 drives any value in 0..100 to 0, and SetSolenoidMaxValue's +100 drives
        /// it to 100, because ChangeSolenoidValue clamps the result.
        /// </summary>
        private void SetSolenoidMinValue(object param)
        {
            SolenoidViewModel solenoid = param as SolenoidViewModel;
            if (solenoid == null)
                return;
            if (_parent.CurrentTransmission == null)
                return;
            ChangeSolenoidValue(solenoid, -100);
        }

        private void SetSolenoidMaxValue(object param)
        {
          
            SolenoidViewModel solenoid = param as SolenoidViewModel;
            if (solenoid == null)
                return;
            if (_parent.CurrentTransmission == null)
                return;
            ChangeSolenoidValue(solenoid, 100);
        }

        /// <summary>
        /// The result is clamped to 0..100, so 95 + 10 gives 100 and 3 - 10 gives 0. Every
        /// solenoid's value is then sent, not just the edited one.
        /// </summary>
        private void ChangeSolenoidValue(SolenoidViewModel solenoid, double shiftValue)
        {
            ushort[] toSend = new ushort[16];

            double val = solenoid.CurrentPercentValue; 
            val += shiftValue;
            if (val > 100) val = 100;
            if (val < 0) val = 0;
            solenoid.CurrentPercentValue = val;

            foreach (SolenoidViewModel sol in CurrentSolenoids)
                toSend[sol.Index] = (ushort)sol.CurrentPercentValue;
            SPWorkerHelper.SendAllSolenoidsValues(_spWorker, toSend);
        }

        /// <summary>
        /// param is ignored; the signature fits RelayCommand, and LoadCurrentProfile passes null.
        /// The array is never filled, so sixteen zeros are sent.
        /// </summary>
        public void SetAllSolenoidsOff(object param)
        {
            ushort[] toSend = new ushort[16];

            foreach (SolenoidViewModel solenoid in CurrentSolenoids)
            {
                solenoid.CurrentPercentValue = 0;
            }
            SPWorkerHelper.SendAllSolenoidsValues(_spWorker, toSend);
        }

        /// <summary>
        /// Restores each solenoid to the default copied from the current step by
        /// UpdateSolenoidsDutyValues, then sends all slots.
        /// </summary>
        private void SetAllSolenoidsDefault(object param)
        {
            ushort[] toSend = new ushort[16];
            foreach (SolenoidViewModel solenoid in CurrentSolenoids)
            {
                solenoid.CurrentPercentValue = solenoid.DefaultPercentValue;
                toSend[solenoid.Index] = (ushort)solenoid.CurrentPercentValue;
            }
            SPWorkerHelper.SendAllSolenoidsValues(_spWorker, toSend);
        }

        private void SetAllSolenoidsTestMode()
        {
            ushort[] toSend = new ushort[16];
           foreach (SolenoidViewModel solenoid in CurrentSolenoids)
            {
                // DC solenoids are driven at 100 and all others at 50.
                solenoid.CurrentPercentValue = solenoid.IsDC ? 100 : 50;
                toSend[solenoid.Index] = (ushort)solenoid.CurrentPercentValue;
            }
            SPWorkerHelper.SendAllSolenoidsValues(_spWorker, toSend);
        }

        public void SetSolenoidsToTestValues()
        {
            SetAllSolenoidsTestMode();
        } 
        #endregion

        /// <summary>
        /// Recreated view models start with a zero reading, inactive and with a zero band until the
        /// next step change.
        /// </summary>
        private void UpdatePressureList()
        {
            CurrentPressures.Clear();
            foreach (Pressure pres in CurrentTransmission.Pressures)
            {
                CurrentPressures.Add(new PressureViewModel { DisplayName = pres.DisplayName, MaxValue = pres.MaxValue, Index = pres.Index, Comment = pres.CommentString, Tolerance = pres.Tolerance });
            }
        }

        public ICommand ShowSettingsWindowCommand
        {
            get { return _parent.ShowSettingsWindowCommand; }
        }
        
        public ICommand SendAOValuesCommand
        {
            get { return _parent.SendAOValuesCommand; }
        }

        public ICommand ShowLiveViewWindowCommand
        {
            get { return _parent.ShowLiveViewWindowCommand; }
        }

        /// <summary>
        /// Each read builds a new RelayCommand. It copies the live reading, rounded to two
        /// decimals, into ExpectedTestValue, so 12.3468 becomes 12.35, and marks the profile dirty.
        /// </summary>
        public ICommand SetValueAsExpectedCommand
        {
            get
            {
                return new RelayCommand(
                    delegate(object arg)
                    {
                        SolenoidViewModel solenoid = arg as SolenoidViewModel;
                        if (solenoid != null)
                        {
                            solenoid.ExpectedTestValue = Math.Round(solenoid.CurrentValue, 2);
                            IsDirtyProfile = true;
                        }
                    });
            }
        }

        public ICommand SaveNewValuesInProfileCommand
        {
            get { return _parent.SaveNewValuesInProfileCommand; }
        }

        public ICommand CancelProfileChangesCommand
        {
            get
            {
                // Restores ExpectedTestValue and Tolerance from the profile solenoid with the same
                // Index; views without a match are left as they are.
                return new RelayCommand(
                    delegate(object arg)
                    {
                        foreach (SolenoidViewModel solview in CurrentSolenoids)
                        {
                            Solenoid target =
                            _parent.CurrentTransmission.Solenoids.FirstOrDefault(t => t.Index == solview.Index);
                            if (target != null)
                            {
                                solview.ExpectedTestValue = target.ExpectedTestValue;
                                solview.Tolerance = target.Tolerance;
                            }

                        
                        }
                        // IsDirtyProfile is cleared after the loop, so it ends false even if
                        // restoring Tolerance raises the change that marks it dirty.
                        IsDirtyProfile = false;
                    }
                    );
            }
        }

        public ICommand ContinueTSModePressedCommand
        {
            get { return _parent.ContinueTSModePressedCommand; }
        }

        public ICommand OpenDocumentFileCommand
        {
            get { return _parent.OpenDocumentFileCommand; }
        }

        public ICommand SetAllSolenoidsOffCommand
        {
            // Each read returns a new RelayCommand wrapping the matching private method.
            get { return new RelayCommand(SetAllSolenoidsOff); }
        }

        public ICommand SetAllSolenoidsDefaultCommand
        {
            get { return new RelayCommand(SetAllSolenoidsDefault); }
        }

        public ICommand SetSolenoidMinCommand
        {
            get { return new RelayCommand(SetSolenoidMinValue); }
        }

        public ICommand SetSolenoidMaxCommand
        {
            get { return new RelayCommand(SetSolenoidMaxValue); }
        }

        public ICommand IncreaseSolenoidValueCommand
        {
            get { return new RelayCommand(IncreaseSolenoidValue); }
        }

        public ICommand DecreaseSolenoidValueCommand
        {
            get { return new RelayCommand(DecreaseSolenoidValue); }
        }

        public ICommand ManualModeUpCommand { get { return _parent.ManualModeUpCommand; } }
        public ICommand ManualModeDownCommand { get { return _parent.ManualModeDownCommand; } }
        public ICommand DebugStartCommand { get { return _parent.DebugStartCommand; } }
        public ICommand DebugStopCommand { get { return _parent.DebugStopCommand; } }
        public ICommand ExitFromApplication { get { return _parent.ExitFromApplication; } }

        public ICommand ShowModeSelection { get { return _parent.ShowModeSelection; } }
        public ICommand StartDataExchangeCommand { get { return _parent.StartDataExchangeCommand; } }
        public ICommand StopDataExchangeCommand { get { return _parent.StopDataExchangeCommand; } }

        /// <summary>
        /// Starts the separate viewer executable. The full profile path is wrapped in quotes so a
        /// path with spaces reaches it as one argument.
        /// </summary>
        public ICommand ShowReportsPage
        {
            get
            {
                return new RelayCommand(
                    delegate(object arg)
                    {
                        Process.Start("HTControlViewer.exe",string.Format("\"{0}\"",_parent.CurrentProfilePathFull));
                    });
            }
        }
    }



}
