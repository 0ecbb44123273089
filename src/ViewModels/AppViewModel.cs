/*
 * Runs a loaded gearbox profile's test scenario on a controller through an ISPWorker over two
 * serial channels, and turns the samples it returns into per-channel pressure and PWM results. A
 * profile is picked through AcceptTransmission, which pauses data exchange, loads the steps onto
 * the device and ends in SolenoidTest mode. Every WorkMode assignment then runs PrepareToStart,
 * which resets counters, outputs and buttons. StartTest and ContinueWork send a start command for
 * the range StepIndexStart..StepIndexEnd, and the worker's TestStop event picks what follows by
 * mode: looping in the Auto modes, pausing on message steps in DataCollect, or waiting for Up/Down
 * in Manual. Profiles with more than 611 steps go to the device in windows tracked by
 * _stepThreshold and StepShift, and two DispatcherTimers poll the worker's latest states.
 */
using HTControl.Common;
using HTControl.Common.Entities;
using HTControl.Components;
using HTControl.Controls.ViewModels.Common;
using HTControl.SerialPort;
using HTControl.SerialPort.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace HTControl.ViewModels
{
    public class AppViewModel : ViewModelBase, IDisposable
    {
        #region Fields
        /// <summary>
        /// Dialog windows are kept in fields so the Accept/Cancel commands can close the instance
        /// that ShowTransmissionSelection or ShowModeSelection opened. _liveWindow is reset to null
        /// in its Closed handler, which lets ShowLiveViewWindow tell whether a live window is open.
        /// </summary>
        private TransmissionSelection _transmissionWindow;
        private WorkModeSelection _wmsWindow;
        private LiveGraphsWindow _liveWindow;
        /// <summary>
        /// Set by StopTestCommand before the stop command goes out. The TestStop handler reads it
        /// to tell a user stop from the normal end of a range and clears it there; TestStart
        /// ignores starts while it is set.
        /// </summary>
        private bool _stopPressed;

        private Logger ErrorLogger;

        private volatile bool _isTestRunning;
        /// <summary>
        /// Marked volatile so reads from other threads see the current value; it is raised for the
        /// whole recovery sequence in _spWorker_DataSyncErrorHandler.
        /// </summary>
        private volatile bool _isDataSyncError;

        private AOViewModelSummary _aoControlViewModel;
        private LiveGraphViewModel _lgViewModel;

        /// <summary>
        /// Offset subtracted from both step indices in the start command, so the controller gets
        /// indices inside the window it currently holds. It stays 0 for small profiles and moves by
        /// 600 in UpdateActualSteps.
        /// </summary>
        public int StepShift = 0;
        /// <summary>
        /// Upper edge of the loaded step window for large profiles. It starts at 610 and goes back
        /// to 610 whenever a profile is accepted or ResetActualSteps resends the first window.
        /// </summary>
        private int _stepThreshold = 610;

        /// <summary>
        /// Inclusive step range for the next start command. A value of -1 means no range is chosen,
        /// and ProcessCurrentStepsAndStart sends nothing unless both are above -1.
        /// </summary>
        public int StepIndexStart = -1;
        public int StepIndexEnd = -1;

        /// <summary>
        /// Steps currently written to the device: the whole scenario for a small profile, or one
        /// window of it for a large one.
        /// </summary>
        private List<Step> _actualSteps;

        /// <summary>
        /// True when the accepted scenario has more than 611 steps; CheckStartEndIndexes moves or
        /// clips ranges only while it is set.
        /// </summary>
        private bool _isLargeProfile = false;

        /// <summary>
        /// Set by CheckStartEndIndexes whenever it clips StepIndexEnd to the edge of the loaded
        /// window.
        /// </summary>
        private bool _needToResendConfig = false;

        private Step _currentStep;
        private UserSettings _currentUserSettings;

        /// <summary>
        /// _timerUpdateLive feeds the live graph and is started only in the Auto modes by the
        /// TestStart handler; _timer refreshes the page's pressures and solenoids every 100 ms.
        /// </summary>
        private DispatcherTimer _timerUpdateLive;
        private DispatcherTimer _timer;
        #endregion

        #region Properties
        /// <summary>
        /// Covers both automatic modes; the WorkMode setter raises a notification for it so
        /// bindings refresh together.
        /// </summary>
        public bool IsAutoModeOn { get { return (WorkMode == WorkMode.Auto) || (WorkMode == WorkMode.Auto2); } }

        public NotificationFrameViewModel NotificationViewModel { get; set; }

        public AOViewModelSummary AOControlViewModel { get { return _aoControlViewModel; } }

        public string DocumentPath { get; set; }

        
        #region UserSettings
        /// <summary>
        /// Never returns null: a default UserSettings is created on first read if nothing was
        /// assigned yet.
        /// </summary>
        public UserSettings CurrentUserSettings
        {
            get
            {
                if (_currentUserSettings == null)
                {
                    _currentUserSettings = new UserSettings();
                }
                return _currentUserSettings;
            }
            private set
            {
                _currentUserSettings = value;
            }
        }
        #endregion
        public static string VersionInfo
        {
            get
            {
                var ver = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);
            }
        }

        public Step CurrentStep
        {
            get { return _currentStep; }
            set
            {
                _currentStep = value;
                OnPropertyChanged("CurrentStep");
            }
        }
        /// <summary>
        /// Enabled by the TestStart handler and disabled by TestStop. While it is set,
        /// UpdateStatesByTimer moves CurrentStep to the step matching the worker's expected time.
        /// </summary>
        public bool IsStepLiveUpdate { get; set; }
        #region pages
        private IPageViewModel _currentPage;
        public IPageViewModel CurrentPage
        {
            get
            {

                return _currentPage;
            }
            set
            {
                _currentPage = value;
                OnPropertyChanged("CurrentPage");
            }
        }
        #endregion

        private MainConfig _currentMainConfig;
        public MainConfig CurrentMainConfig { get { return _currentMainConfig; } }

        private WorkPageViewModel _workPageViewModel;

        private GearBoxSelectionViewModel _gbsViewModel;
        private WorkModeViewModel _wmsViewModel;
        private GearBoxProfile _currentTransmission;
        public GearBoxProfile CurrentTransmission
        {
            get
            {
                return _currentTransmission;
            }
            // Besides CurrentTransmission, a second property name is raised so bindings derived
            // from the profile refresh in the same pass.
            set
            {
                _currentTransmission = value;
                OnPropertyChanged("CurrentTransmission");
                OnPropertyChanged("CurrentTransmissionName");
            }

        }

        private WorkMode _workMode;
        public WorkMode WorkMode
        {
            get
            {
                return _workMode;
            }
            // Every assignment, including one to the same mode, hides the info message and runs
            // PrepareToStart, which resets the test and sends solenoid and AO commands to the
            // controller. ModeSelectionCommand, ContinueTSModePressedCommand and
            // AcceptTransmission rely on this to re-arm the page.
            set
            {

                _workMode = value;
                OnPropertyChanged("WorkMode");
                OnPropertyChanged("IsAutoModeOn");
                if (_workPageViewModel != null && _workPageViewModel.InfoMessage != null)
                {
                    _workPageViewModel.InfoMessage.IsVisible = false;
                }
                PrepareToStart();
            }
        }

        /// <summary>
        /// Brings the page to the idle state of the current mode: clears ranges and worker
        /// counters, zeroes and sends the four AO values, loads first-step or test solenoid values,
        /// and sets the buttons. _workPageViewModel must already exist; in the Auto modes
        /// CurrentTransmission must be set too, because the Start button check reads its scenario.
        /// </summary>
        private void PrepareToStart()
        {
            ResetTest();
            AOControlViewModel.SetAllValues(0, 0, 0, 0);
            SendAOValuesToController();

            // The live graph window only belongs to the automatic modes, so entering any other
            // mode closes it.
            if ((WorkMode != WorkMode.Auto) && (WorkMode != WorkMode.Auto2) && _liveWindow != null)
                _liveWindow.Close();

            // Only DataCollect asks the worker to collect data, which ProcessData later reads back
            // in full.
            if(_workMode == WorkMode.DataCollect)
                _spWorker.IsCollectData = true;
            else
                _spWorker.IsCollectData = false;

                // SolenoidTest uses the page's own test values; every other mode starts from the
                // first scenario step's solenoid and AO values.
                if (_workMode == WorkMode.SolenoidTest)
            {
                _workPageViewModel.IsTestSolenoidMode = true;
                _workPageViewModel.SetSolenoidsToTestValues();
            }
            else
            {
                _workPageViewModel.IsTestSolenoidMode = false;
                SetFirstStepSolenoidsValues();
                Step actualStep = null;
                // CurrentStep becomes the first step only for a profile that passes
                // ValidateProfile; otherwise it is set to null.
                if (ValidateProfile(CurrentTransmission) == string.Empty)
                    actualStep = CurrentTransmission.MainTestScenario.Steps.First();
                CurrentStep = actualStep;
                _workPageViewModel.UpdateSolenoidsDutyValues();
                // In Manual mode a first step marked ShowMessage shows its text before anything
                // runs.
                if (actualStep != null && actualStep.ShowMessage && (WorkMode == Common.WorkMode.Manual))
                {
                    _workPageViewModel.InfoMessage.MessageText = CurrentStep.Message;
                    _workPageViewModel.InfoMessage.IsVisible = true;
                }
            }
            _workPageViewModel.IsManualCurrentsControlEnabled = _workMode == WorkMode.Manual;
            // For Manual this only sets the Up/Down buttons from the position of CurrentStep; no
            // range is chosen.
            if(WorkMode == WorkMode.Manual)
                ProcessNextSteps();

            _workPageViewModel.StopTestButton.IsEnabled = true;
            // Start is enabled for DataCollect in all cases, and for Auto or Auto2 only when the
            // scenario has steps for that mode; Manual and SolenoidTest leave it disabled.
            _workPageViewModel.StartTestButton.IsEnabled = WorkMode == WorkMode.DataCollect || (WorkMode == WorkMode.Auto && CurrentTransmission.MainTestScenario.AutoModeSteps().Count > 0) || (WorkMode == WorkMode.Auto2 && CurrentTransmission.MainTestScenario.AutoModeSteps2().Count > 0);
            _workPageViewModel.SelectTransmissionButton.IsEnabled = true;
            _workPageViewModel.ReportsButton.IsEnabled = true;
            _workPageViewModel.SelectModeButton.IsEnabled = true;
        }

        /// <summary>
        /// Sends the first step's solenoid percentages and AO values to the controller. Solenoid
        /// slots the step doesn't name stay 0 in the 16-value array, and an index of 16 or more
        /// throws. AO values are used only when the settings are enabled and hold exactly four
        /// outputs; a disabled output is sent as 0. Nothing is sent for a missing or empty
        /// scenario.
        /// </summary>
        private void SetFirstStepSolenoidsValues()
        {
            if (CurrentTransmission != null && CurrentTransmission.MainTestScenario != null && CurrentTransmission.MainTestScenario.Steps != null && CurrentTransmission.MainTestScenario.Steps.Any())
            {
                Step fStep = CurrentTransmission.MainTestScenario.Steps.First();

                ushort[] solVals = new ushort[16];

                foreach (var solVal in fStep.SolenoidPercentValues)
                {
                    solVals[solVal.Index] = (ushort)solVal.PercentValue;
                }
                SPWorkerHelper.SendAllSolenoidsValues(_spWorker, solVals);
                if (fStep.AOSettings != null && fStep.AOSettings.AnalogOutputs != null && fStep.AOSettings.AnalogOutputs.Count == 4 && fStep.AOSettings.IsEnabled)
                {
                    AOControlViewModel.AO0.CurrentValue = fStep.AOSettings.AnalogOutputs[0].IsEnabled ? fStep.AOSettings.AnalogOutputs[0].Value : 0;
                    AOControlViewModel.AO1.CurrentValue = fStep.AOSettings.AnalogOutputs[1].IsEnabled ? fStep.AOSettings.AnalogOutputs[1].Value : 0;
                    AOControlViewModel.AO2.CurrentValue = fStep.AOSettings.AnalogOutputs[2].IsEnabled ? fStep.AOSettings.AnalogOutputs[2].Value : 0;
                    AOControlViewModel.AO3.CurrentValue = fStep.AOSettings.AnalogOutputs[3].IsEnabled ? fStep.AOSettings.AnalogOutputs[3].Value : 0;
                }
                else
                {
                    AOControlViewModel.AO0.CurrentValue = 0;
                    AOControlViewModel.AO1.CurrentValue = 0;
                    AOControlViewModel.AO2.CurrentValue = 0;
                    AOControlViewModel.AO3.CurrentValue = 0;
                }
                SendAOValuesToController();
            }
        }

        /// <summary>
        /// The WorkMode setter doesn't raise this name; ModeSelectionCommand raises it after a
        /// change.
        /// </summary>
        public string WorkModeName
        {
            get
            {
                return WorkMode.GetModeNameByModeType();
            }
        }

        /// <summary>
        /// Full per-channel series plus their per-step reductions. The plain lists come from the
        /// last run or load, and the Master lists from Master.rslz next to the profile.
        /// </summary>
        public List<IMeasureResult> DataResults { get; set; }
        public List<IMeasureResult> MasterDataResults { get; set; }
        public List<IMeasureResult> Master2DataResults { get; set; }

        public List<IMeasureResult> PWMResults { get; set; }
        public List<IMeasureResult> Master2PWMResults { get; set; }
        public List<IMeasureResult> MasterPWMResults { get; set; }

        public List<IMeasureResult> AveragePWMResults { get; set; }
        public List<IMeasureResult> AverageMasterPWMResults { get; set; }
        public List<IMeasureResult> AverageMaster2PWMResults { get; set; }

        public List<IMeasureResult> AverageDataResults { get; set; }
        public List<IMeasureResult> AverageMasterDataResults { get; set; }
        public List<IMeasureResult> AverageMaster2DataResults { get; set; }

        private ISPWorker _spWorker;

        /// <summary>
        /// Guards _timerUpdateLive_Tick against building a second frame while one is still being
        /// built.
        /// </summary>
        private volatile bool _isLiveViewUpdateProcess;

        public string CurrentProfilePath
        {
            get;
            set;
        }

        public string CurrentProfilePathFull
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Order matters here. Init creates the worker and the page view models. InitAppData then
        /// loads MainConfiguration.xml, whose LIVEFRAMES sets the live timer. Only after that are
        /// the outputs zeroed and the events wired. If the config file is missing, the application
        /// shuts down and the constructor returns early, leaving the timers and handlers unset.
        /// </summary>
        public AppViewModel()
        {
            VerifyWorkingDirectory();
            ErrorLogger = new Logger(Constants.UserErrorLogPath);
            Init();

            if (!InitAppData())
            {
                App.Current.Shutdown();
                return;
            }
            _workPageViewModel.SetAllSolenoidsOff(null);

            AOControlViewModel.SetAllValues(0, 0, 0, 0);
            SendAOValuesToController();
            _aoControlViewModel.ValueChanged += _aoControlViewModel_ValueChanged;

            _lgViewModel = new LiveGraphViewModel(this);

            _timerUpdateLive = new DispatcherTimer();
            // Interval in ms is 1000 / LIVEFRAMES with integer division: 25 gives 40 ms and 3
            // gives 333 ms. A LIVEFRAMES of 0 throws DivideByZeroException.
            _timerUpdateLive.Interval = new TimeSpan(0, 0, 0, 0, 1000 / CurrentMainConfig.LIVEFRAMES);
            _timerUpdateLive.Tick += _timerUpdateLive_Tick;

            _timer = new DispatcherTimer();
            _timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            _timer.Tick += UpdateStatesByTimer;

            _spWorker.TestStart += _spWorker_TestStartHandler;
            _spWorker.TestStop += _spWorker_TestStopHandler;
            _spWorker.DataSyncError += _spWorker_DataSyncErrorHandler;

            // The field is assigned directly, so no CurrentPage change notification is raised at
            // construction.
            _currentPage = _workPageViewModel;

            StepIndexStart = -1;
            StepIndexEnd = -1;

            App.Current.MainWindow.Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Creates the per-user app folder if it is absent and returns true on every path.
        /// </summary>
        private bool VerifyWorkingDirectory()
        {
            if (!Directory.Exists(Constants.UserAppFolderPath))
            {
                Directory.CreateDirectory(Constants.UserAppFolderPath);
            }
            return true;
        }

        /// <summary>
        /// Recovers from a data sync error. It first detaches from worker events so TestStart and
        /// TestStop are ignored, then stops and restarts data exchange, stops the work and resets
        /// the test state before reattaching. The 400, 400 and 3000 ms awaits space the commands,
        /// so recovery takes at least 3.8 s, and the notification stays visible throughout.
        /// </summary>
        private async void _spWorker_DataSyncErrorHandler(object sender, EventArgs e)
        {
            _isDataSyncError = true;

            UnsubscribeFromSPWorker();

            NotificationViewModel.Message = "Data exchange error detected. Reset conection...";
            ErrorLogger.Write("DataExchange ERROR!");
            NotificationViewModel.IsVisible = true;
            _spWorker.SendStopDataExchange();
            await Task.Delay(400);
            // Input received before the restart is discarded, so stale bytes aren't read as part
            // of the new exchange.
            _spWorker.DiscardInBuffer();
            _spWorker.SendStartDataExchange();
            await Task.Delay(400);
            _spWorker.SendStopWork();
            await Task.Delay(3000); 
            // Ends through PrepareToStart, so the page returns to the idle state of the current
            // mode.
            ResetWorkAfterDataExchangeError();
          
            SubscribeToSPWorker();
            // The worker's error flag is cleared only after the handlers are back, so a TestStop
            // that arrives during recovery is still dropped by its IsDataSyncError check.
            _spWorker.ResetDataSyncError();
            _isDataSyncError = false;
            NotificationViewModel.IsVisible = false;
        }

        /// <summary>
        /// Must mirror SubscribeToSPWorker and the constructor: every handler wired there is
        /// removed here. Otherwise a recovery would leave a handler attached twice.
        /// </summary>
        private void UnsubscribeFromSPWorker()
        {
           
            if(_spWorker != null)
            {
                _spWorker.TestStart -= _spWorker_TestStartHandler;
                _spWorker.TestStop -= _spWorker_TestStopHandler;
                _spWorker.DataSyncError -= _spWorker_DataSyncErrorHandler;
            }
        }
        private void SubscribeToSPWorker()
        {
            if (_spWorker != null)
            {
                _spWorker.TestStart += _spWorker_TestStartHandler;
                _spWorker.TestStop += _spWorker_TestStopHandler;
                _spWorker.DataSyncError += _spWorker_DataSyncErrorHandler;
            }
        }
        /// <summary>
        /// Does the same resets as ResetTest and also drops the last run's data and PWM results;
        /// PrepareToStart then calls ResetTest again and sets the idle state.
        /// </summary>
        private void ResetWorkAfterDataExchangeError()
        {
            StepIndexStart = -1;
            StepIndexEnd = -1;
            CurrentStep = null;
            _spWorker.IsNegativeTimeCounter = false;
            _spWorker.ResetBuffer();
            _spWorker.ResetTestFlags();
            _spWorker.SyncTimeCounters(0);
            DataResults.Clear();
            PWMResults.Clear();
            PrepareToStart();
        }

        /// <summary>
        /// Stops and restarts data exchange with no pause between the two commands.
        /// </summary>
        private void ResetDataSync()
        {
            _spWorker.SendStopDataExchange();
            _spWorker.SendStartDataExchange();
        }

        /// <summary>
        /// Creates the worker before the view models that take it, along with the result lists the
        /// rest of the class clears and fills. All of these must exist before InitAppData and
        /// PrepareToStart run.
        /// </summary>
        private void Init()
        {
            Directory.CreateDirectory(Constants.UserAppFolderPath);
            LoadUserSettings();
                _spWorker = new SPWorkerNew();
            _aoControlViewModel = new AOViewModelSummary(this);
            DataResults = new List<IMeasureResult>();
            MasterDataResults = new List<IMeasureResult>();
            AverageDataResults = new List<IMeasureResult>();
            AverageMasterDataResults = new List<IMeasureResult>();
            PWMResults = new List<IMeasureResult>();
            MasterPWMResults = new List<IMeasureResult>();
            AverageMasterPWMResults = new List<IMeasureResult>();
            AveragePWMResults = new List<IMeasureResult>();
            NotificationViewModel = new NotificationFrameViewModel(this);
            NotificationViewModel.HeaderString = "PLEASE, WAIT...";
            _workPageViewModel = new WorkPageViewModel(this, _spWorker);
            _actualSteps = new List<Step>();
        }

        /// <summary>
        /// Every AO value change is pushed to the controller at once, on both serial channels.
        /// </summary>
        void _aoControlViewModel_ValueChanged(object sender, EventArgs e)
        {
            SendAOValuesToController();
        }

        /// <summary>
        /// Loads settings from the user app folder. On first run it writes the defaults there, so
        /// the file exists next time.
        /// </summary>
        private void LoadUserSettings()
        {
            string settingsPath = Path.Combine(Constants.UserAppFolderPath, Constants.UserSettingsFileName);
            if (File.Exists(settingsPath))
            {
                CurrentUserSettings = UserSettings.LoadSettings(settingsPath);
            }
            else
            {
                CurrentUserSettings = new UserSettings();
                CurrentUserSettings.SaveTo(settingsPath);
            }
        }

        /// <summary>
        /// On main window close, detaches from worker events so a late TestStop can't start further
        /// ranges. It then stops data exchange, switches all solenoids off and zeroes the AO
        /// outputs. The 100 ms sleeps block the UI thread to space the commands.
        /// </summary>
        void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_spWorker != null)
            {
                UnsubscribeFromSPWorker();
                if (_workPageViewModel != null && _spWorker != null)
                {
                    _spWorker.SendStopDataExchange();
                    Thread.Sleep(100);
                    _workPageViewModel.SetAllSolenoidsOff(null);
                    Thread.Sleep(100);
                    _aoControlViewModel.SetAllValues(0, 0, 0, 0);
                    SendAOValuesToController();
                }
            }
        }
        /// <summary>
        /// Builds one live graph frame. Each raw pressure and PWM reading is converted with the
        /// matching profile channel's scale, and 0 is used for channels the profile lacks. The
        /// three expected times and both lists go to the graph. A tick is skipped while the
        /// previous frame is in progress or the graph is busy.
        /// </summary>
        private void _timerUpdateLive_Tick(object sender, EventArgs e)
        {
            if (_lgViewModel != null && !_isLiveViewUpdateProcess && !_lgViewModel.IsBusy)
            {
                _isLiveViewUpdateProcess = true;
                var lastStates = _spWorker.GetStates();
                List<double> pValues = new List<double>();
                List<double> pwmValues = new List<double>();
                for (int i = 0; i < lastStates.LastResults.Length; i++)
                {
                    var currPress = CurrentTransmission.Pressures.FirstOrDefault(t => t.Index == i);
                    if (currPress != null)
                    {
                        pValues.Add(Calculations.CalculatePressure(lastStates.LastResults[i], currPress.MaxValue));
                    }
                    else
                    {
                        pValues.Add(0);
                    }
                }
                for (int i = 0; i < lastStates.LastPWMResults.Length; i++)
                {
                    var currSolenoid = CurrentTransmission.Solenoids.FirstOrDefault(t => t.Index == i);
                    if (currSolenoid != null)
                    {
                        pwmValues.Add(Calculations.CalculatePWM(lastStates.LastPWMResults[i], currSolenoid.MaxPWM));
                    }
                    else
                    {
                        pwmValues.Add(0);
                    }
                }
                // Busy is checked again because the graph may have become busy while the lists
                // were built.
                if (!_lgViewModel.IsBusy)
                {
                    _lgViewModel.UpdateAsync(lastStates.ExpectedTime1, lastStates.ExpectedTime2, lastStates.ExpectedTime, pValues, pwmValues);
                }
                // UpdateAsync isn't awaited, so the flag clears as soon as the call returns, not
                // when the graph has finished.
                _isLiveViewUpdateProcess = false;
            }
        }

        /// <summary>
        /// Every 100 ms this copies the worker's latest readings into the page's pressure and
        /// solenoid view models and recomputes solenoid test results in SolenoidTest mode. While a
        /// test runs, it also moves CurrentStep to the step whose time window holds the worker's
        /// expected time.
        /// </summary>
        private void UpdateStatesByTimer(object sender, EventArgs e)
        {
            var lastStates = _spWorker.GetStates();


            for (int i = 0; i < lastStates.LastResults.Length; i++)
            {
                // SingleOrDefault throws if two page entries share an index, so the page's channel
                // indices must be unique.
                var currPress = _workPageViewModel.CurrentPressures.SingleOrDefault(t => t.Index == i);
                if (currPress != null)
                    currPress.CurrentValue = Calculations.CalculatePressure(lastStates.LastResults[i], currPress.MaxValue);
            }
            for (int i = 0; i < lastStates.LastPWMResults.Count(); i++)
            {
                var currSolenoid = _workPageViewModel.CurrentSolenoids.SingleOrDefault(t => t.Index == i);
                if (currSolenoid != null)
                    currSolenoid.CurrentValue = Calculations.CalculatePWM(lastStates.LastPWMResults[i], currSolenoid.MaxValue);
            }

            if (WorkMode == WorkMode.SolenoidTest)
            {
                foreach (var sol in _workPageViewModel.CurrentSolenoids)
                {
                    sol.CalculateTest();
                }
            }

            if (_workPageViewModel.IsWorking)
            {
                long expTime = lastStates.ExpectedTime;
                Step st = CurrentTransmission.MainTestScenario.GetStepByTime(expTime);
                if (st != null)
                {
                    // CurrentStep changes only when the step index differs, which avoids a
                    // notification and a duty refresh on every tick.
                    if ((_workPageViewModel.CurrentStep == null) || (_workPageViewModel.CurrentStep.Index != st.Index))
                    {
                        if (IsStepLiveUpdate)
                        {
                            CurrentStep = st;
                            _workPageViewModel.UpdateSolenoidsDutyValues();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the controller reports the end of a started range. After a user stop it
        /// processes and saves DataCollect results, restores the first step window and re-arms the
        /// mode through PrepareToStart. Otherwise the mode picks the next range: DataCollect
        /// continues up to message steps and finishes after the last step. The Auto modes loop from
        /// the last loop step back to the first, and Manual waits for Up/Down.
        /// </summary>
        private async void _spWorker_TestStopHandler(object sender, EventArgs e)
        {
            _workPageViewModel.IsWorking = false;
            // During sync recovery the stop is ignored; the recovery handler resets the state
            // itself.
            if (_spWorker.IsDataSyncError) return;
            if (CurrentStep == null)
            {
                ErrorLogger.Write("Unexpected: CurrentStep == null");
                return;
            }
            if (CurrentTransmission == null) return;

            IsStepLiveUpdate = false;
            _timerUpdateLive.Stop();
            _workPageViewModel.StopTestButton.IsEnabled = true;

            // User stop: the run ends here instead of continuing to a next range.
            if (_stopPressed)
            {
                NotificationViewModel.Message = "Processing results";
                NotificationViewModel.IsVisible = true;
                _stopPressed = false;
                _workPageViewModel.InfoMessage.IsVisible = false;
                // Only Manual and DataCollect take this branch. DataCollect results are read from
                // the worker before ResetTest resets its buffer and flags.
                if (WorkMode != WorkMode.Auto2 && WorkMode != WorkMode.Auto && WorkMode != WorkMode.SolenoidTest)
                {
                    if (WorkMode == WorkMode.DataCollect)
                    {
                        await ProcessData();
                    }

                    await ResetActualSteps();
                    ResetTest();
                    // The button updates, the result file save and the viewer launch run on the
                    // dispatcher at DataBind priority. Both paths are quoted so paths with spaces
                    // reach the viewer as single arguments.
                    await Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
                    {
                        if (WorkMode == WorkMode.DataCollect)
                        {
                            _workPageViewModel.StartTestButton.IsEnabled = true;
                            _workPageViewModel.ReportsButton.IsEnabled = true;
                            string fileRes = GenerateTempResultFileName(CurrentProfilePathFull);
                            SaveTempData(fileRes);
                            Process.Start("HTControlViewer.exe",
  "\"" + CurrentProfilePathFull + "\"" + " " + "\"" + fileRes + "\"");
                        }
                        NotificationViewModel.IsVisible = false;

                    }));
                }
                else
                {
                    if (WorkMode == WorkMode.Auto || WorkMode == WorkMode.Auto2)
                    {

                        // The Auto modes keep no run results, so the worker's buffer and flags are
                        // simply cleared.
                        _spWorker.ResetBuffer();
                        _spWorker.ResetTestFlags();
                        await Application.Current.Dispatcher.BeginInvoke((Action)(() => 
                        {
                            _workPageViewModel.StartTestButton.IsEnabled = true;
                            _workPageViewModel.ReportsButton.IsEnabled = true;
                            NotificationViewModel.IsVisible = false;
                        }));
                    }
                }
                _workPageViewModel.IsWorking = false;
                _workPageViewModel.SelectTransmissionButton.IsEnabled = true;
                _workPageViewModel.SelectModeButton.IsEnabled = true;
                _workPageViewModel.ReportsButton.IsEnabled = true;
                _workPageViewModel.SelectModeButton.IsEnabled = true;
                _workPageViewModel.SelectTransmissionButton.IsEnabled = true;

                // For the Auto modes this is the only restore of the first window. On the other
                // branch StepShift is already 0 after the earlier call, so this call sends
                // nothing.
                await ResetActualSteps();
                PrepareToStart();
            }
            else
            {
                // The range ended without a user stop; Manual runs quietly without the
                // notification.
                if (WorkMode != WorkMode.Manual)
                {
                    NotificationViewModel.Message = "Processing results";
                    NotificationViewModel.IsVisible = true;
                }
                    // CurrentStep becomes the last step of the range that just finished.
                    CurrentStep = CurrentTransmission.MainTestScenario.Steps.FirstOrDefault(t => t.Index == StepIndexEnd);

                await Application.Current.Dispatcher.BeginInvoke((Action)(() => 
                {
                    _workPageViewModel.UpdateSolenoidsDutyValues();
                }));
                switch (WorkMode)
                {
                    // DataCollect: after the last scenario step the results are processed, saved
                    // and opened in the viewer. Otherwise the next step's AO ramp runs first. Then
                    // either its message is shown, and ContinueInfoMessageButtonPressed resumes
                    // later, or the next range starts at once.
                    case WorkMode.DataCollect:
                        Step last = CurrentTransmission.MainTestScenario.Steps.LastOrDefault();
                        if (last == null)
                        {
                            NotificationViewModel.IsVisible = false;
                            _workPageViewModel.SelectTransmissionButton.IsEnabled = true;
                            _workPageViewModel.SelectModeButton.IsEnabled = true;
                        }
                        else if (CurrentStep.Index == last.Index)
                        {

                            await ProcessData();
                            string fileRes = GenerateTempResultFileName(CurrentProfilePathFull);
                            SaveTempData(fileRes);
                            Process.Start("HTControlViewer.exe",
  "\"" + CurrentProfilePathFull + "\"" + " " + "\"" + fileRes + "\"");
                            await Application.Current.Dispatcher.BeginInvoke((Action)(() => 
                            {
                                _workPageViewModel.UpdateSolenoidsDutyValues();
                                _workPageViewModel.IsWorking = false;
                                _workPageViewModel.StartTestButton.IsEnabled = true;
                                _workPageViewModel.SelectTransmissionButton.IsEnabled = true;
                                _workPageViewModel.SelectModeButton.IsEnabled = true;
                                _workPageViewModel.ReportsButton.IsEnabled = true;
                            }));
                            PrepareToStart();

                        }
                        else
                        {
                            // CurrentStep.AOSettings is read without a null check, so steps
                            // reached here need AOSettings set.
                            if (CurrentStep.AOSettings.IsEnabled)
                            {
                                NotificationViewModel.Message = "Setting Analog Outputs values...";
                                NotificationViewModel.IsVisible = true;
                                await SetAOOutputs(CurrentStep.AOSettings);
                                NotificationViewModel.IsVisible = false;
                            }
                            if (CurrentStep.ShowMessage)
                            {
                                NotificationViewModel.IsVisible = false;
                                _workPageViewModel.InfoMessage.MessageText = CurrentStep.Message;
                                _workPageViewModel.InfoMessage.IsVisible = true;
                            }
                            else
                            {
                                var lastAutoSteps = CurrentTransmission.MainTestScenario.NextSteps(CurrentStep.Index, true);
                                if (lastAutoSteps == null || lastAutoSteps.Count == 0)
                                {
                                    ErrorLogger.Write("Unexpected behaviour: List of steps is empty!");
                                }
                                else
                                {
                                    StepIndexStart = lastAutoSteps.First().Index;
                                    StepIndexEnd = lastAutoSteps.Last().Index;
                                    ContinueWork();
                                }
                            }

                        }

                        break;
                    case WorkMode.Auto:
                    case WorkMode.Auto2:
                        // Auto follows IsLoop steps and Auto2 follows IsLoop2 steps. Reaching the
                        // last of them restarts the loop from the first.
                        var lastAutoStep = WorkMode == WorkMode.Auto ? CurrentTransmission.MainTestScenario.Steps.LastOrDefault(stp => stp.IsLoop) : CurrentTransmission.MainTestScenario.Steps.LastOrDefault(stp => stp.IsLoop2);
                        if (lastAutoStep == null)
                        {
                            NotificationViewModel.IsVisible = false;
                            _workPageViewModel.SelectTransmissionButton.IsEnabled = true;
                            _workPageViewModel.SelectModeButton.IsEnabled = true;
                        }
                        else if (CurrentStep.Index == lastAutoStep.Index)
                        {
                            await _lgViewModel.ClearAllCurrentSeries();
                            await Task.Delay(100);
                            var firstLoopStep = WorkMode == WorkMode.Auto ? CurrentTransmission.MainTestScenario.Steps.FirstOrDefault(stp => stp.IsLoop) : CurrentTransmission.MainTestScenario.Steps.FirstOrDefault(stp => stp.IsLoop2);
                            int ind = firstLoopStep != null ? firstLoopStep.Index : -1;
                            // The worker's clock starts at the summed duration of all steps before
                            // the loop, times 1000 and truncated to int: earlier steps with
                            // durations 1.5 and 2 give 3500.
                            var allPreviousSteps = CurrentTransmission.MainTestScenario.Steps.Where(t => t.Index < ind).ToList();
                            int timeShift = 0;
                            if (allPreviousSteps != null && allPreviousSteps.Count > 0)
                            {
                                timeShift = (int)(allPreviousSteps.Sum(t => t.Duration) * 1000);
                            }
                            _spWorker.SyncTimeCounters(timeShift);
                            // In a large profile the loop start may lie in an earlier window, so
                            // the first window is resent before restarting.
                            if (StepShift != 0)
                            {
                                NotificationViewModel.Message = "Reset steps on controller...";
                                NotificationViewModel.IsVisible = true;
                                await ResetActualSteps();
                                NotificationViewModel.IsVisible = false;
                            }

                            StepIndexStart = ind;
                            StepIndexEnd = lastAutoStep.Index;

                            ContinueWork();

                        }
                        else
                        {
                            // Next range of the same automatic mode after CurrentStep. An empty
                            // result is logged and the run stops there.
                            var nextAutoSteps = WorkMode == WorkMode.Auto ? CurrentTransmission.MainTestScenario.AutoModeSteps(CurrentStep.Index) : CurrentTransmission.MainTestScenario.AutoModeSteps2(CurrentStep.Index);
                            if (nextAutoSteps != null && nextAutoSteps.Count > 0)
                            {
                                StepIndexStart = nextAutoSteps.First().Index;
                                StepIndexEnd = nextAutoSteps.Last().Index;
                                ContinueWork();
                            }
                            else
                            {
                                ErrorLogger.Write("Unexpected behaviour: List of steps is empty!");
                            }
                        }
                        break;
                    case WorkMode.Manual:
                        // The self-assignment raises CurrentStep's change notification without
                        // changing the step.
                        CurrentStep = CurrentStep;

                        _workPageViewModel.ReportsButton.IsEnabled = true;
                        _workPageViewModel.SelectModeButton.IsEnabled = true;
                        _workPageViewModel.SelectTransmissionButton.IsEnabled = true;
                        // A step message is shown only when moving forward; after a Down move
                        // (IsNegativeTimeCounter) the Up/Down buttons and manual currents are
                        // re-enabled directly.
                        if (CurrentStep != null && CurrentStep.ShowMessage && !_spWorker.IsNegativeTimeCounter)
                        {
                            _workPageViewModel.InfoMessage.MessageText = CurrentStep.Message;
                            _workPageViewModel.InfoMessage.IsVisible = true;
                            NotificationViewModel.IsVisible = false;
                        }
                        else
                        {
                            ValidateManualNextPrevButtons();
                            _workPageViewModel.IsManualCurrentsControlEnabled = true;
                        }
                        break;
                    default:
                        break;
                }
                // The notification is hidden on every path that doesn't stop at a message.
                NotificationViewModel.IsVisible = false;
            }
        }

        /// <summary>
        /// Builds a .rslz path in the profile's folder from the profile name plus the local time:
        /// gear.xml gives
        /// gear_&lt;day&gt;_&lt;month&gt;_&lt;year&gt;_&lt;hour&gt;_&lt;min&gt;_&lt;sec&gt;.rslz.
        /// Two saves within the same second share a name.
        /// </summary>
        private static string GenerateTempResultFileName(string profilePath)
        {
            string subPostfix = DateTime.Now.ToString("_dd_MM_yyyy_HH_mm_ss");
            return Path.Combine(Path.GetDirectoryName(profilePath), Path.GetFileNameWithoutExtension(profilePath) + subPostfix + ".rslz");
        }

        /// <summary>
        /// The casts throw if a list holds another IMeasureResult type; ProcessData fills
        /// DataResults with DataResult and PWMResults with PWMResult. Returns true on every path,
        /// and a failed save throws instead.
        /// </summary>
        private bool SaveTempData(string filePath)
        {
            TestResult result = new TestResult()
            {
                Date = DateTime.Now,
                DataResults = DataResults.Cast<DataResult>().ToList(),
                PWMResults = PWMResults.Cast<PWMResult>().ToList()
            };
            result.SaveToZip(filePath);
            return true;

        }

        /// <summary>
        /// Reads the whole data and PWM buffers from the worker in parallel, splits them into one
        /// series per profile channel, then reduces each series to one point per step. Because of
        /// ConfigureAwait(false), the code after the first await and all list writes run on pool
        /// threads, not the UI thread.
        /// </summary>
        private async Task ProcessData()
        {
            if (CurrentTransmission == null) return;
            DataResults.Clear();
            PWMResults.Clear();
            AverageDataResults.Clear();
            AveragePWMResults.Clear();
            List<ushort> bufferList = new List<ushort>();

            List<Task> tasks = new List<Task>();
            Task<ushort[]> taskData = Task.Run(() => _spWorker.ReturnAllResult());
            Task<ushort[]> taskPWM = Task.Run(() => _spWorker.ReturnAllPWMResult());
            await Task.WhenAll(taskData, taskPWM).ConfigureAwait(false);
            ushort[] result = taskData.Result;
            ushort[] result_pwm = taskPWM.Result;


            tasks.Add(Task.Run(() =>
            {
                foreach (var pres in CurrentTransmission.Pressures)
                {
                    DataResult dRes = new DataResult(pres.Index);
                    int counter = 0;
                    // The buffer is interleaved in frames of 16 channels, so channel k's samples
                    // sit at k, k+16, k+32 and so on. Time grows by 2 per frame, even for skipped
                    // samples: channel 3 of a 48-value buffer gets times 2, 4 and 6.
                    for (int j = pres.Index; j < result.Length; j += 16)
                    {
                        counter += 2;
                        // Samples equal to 65535 (ushort.MaxValue) are skipped; the rest are
                        // scaled by the channel's MaxValue over Constants.ChannelResolution.
                        if (result[j] != 65535)
                        {
                            dRes.Result.Add(new DataPoint() { Value = (result[j] * pres.MaxValue) / Constants.ChannelResolution, Time = counter });
                        }
                    }
                    // The two tasks write to different lists (DataResults here, PWMResults in the
                    // other), so neither list is shared between threads.
                    DataResults.Add(dRes);
                }
            }));

            tasks.Add(Task.Run(() =>
            {
                foreach (var sol in CurrentTransmission.Solenoids)
                {
                    // A single window buffer is reused across solenoids and emptied at the start
                    // of each.
                    bufferList.Clear();
                    PWMResult pDRes = new PWMResult(sol.Index);
                    int counterPWM = 0;
                    // Filter depth is RMSPWM from the main config, or 10 when that is 0 or less,
                    // the same rule InitAppData passes to the worker.
                    int PWMFilterDepth = _currentMainConfig.RMSPWM > 0 ? _currentMainConfig.RMSPWM : 10;
                    for (int j = sol.Index; j < result_pwm.Length; j += 16)
                    {
                        // PWM time grows by 10 per frame, again counting frames whose sample is
                        // skipped.
                        counterPWM += 10;
                        if (result_pwm[j] != 65535)
                        {
                            bufferList.Add(result_pwm[j]);
                            // Keeps a sliding window of the last depth valid values. A point is
                            // produced only once the window is full, so the first depth-1 valid
                            // samples give no points.
                            while (bufferList.Count > PWMFilterDepth)
                            {
                                bufferList.RemoveAt(0);
                            }
                            if (bufferList.Count == PWMFilterDepth)
                            {
                                // Each point is the root mean square of the window's deviations
                                // from 4096, truncated to ushort and scaled by CalculatePWM with
                                // the solenoid's MaxPWM. Window values 4196 and 3996 give
                                // sqrt((100²+100²)/2) = 100.
                                pDRes.Result.Add(new DataPoint() { Value = Calculations.CalculatePWM((ushort)Math.Sqrt(bufferList.Sum(t => (double)(t - 4096) * (double)(t - 4096)) / bufferList.Count), sol.MaxPWM), Time = counterPWM });
                            }
                        }
                    }
                    PWMResults.Add(pDRes);
                }
            }));

            // The per-step reduction needs the full series, so both split tasks must finish first.
            await Task.WhenAll(tasks).ConfigureAwait(false);
            tasks.Clear();
            tasks.Add(Task.Run(() =>
            {
                ProcessAverageResult(DataResults, AverageDataResults);
            }));
            tasks.Add(Task.Run(() =>
            {
                ProcessAveragePWMResult(PWMResults, AveragePWMResults);
            }));
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// For each step, this picks the last sample taken at or before that step's end time in
        /// stepTimeQueue. The result is one point per step, which keeps the sample's own time.
        /// stepTimeQueue is indexed by step index, so it must cover every index from min to max. A
        /// pressure that has no full result is skipped.
        /// </summary>
        private void ProcessAverageResult(List<IMeasureResult> full_collection, List<IMeasureResult> av_collection)
        {
            if (CurrentTransmission.MainTestScenario.Steps.Count < 1) return;
            int minInd = CurrentTransmission.MainTestScenario.Steps.Min(t => t.Index);
            // maxInd is one past the highest index, so the loop below covers every index from min
            // to max inclusive.
            int maxInd = CurrentTransmission.MainTestScenario.Steps.Max(t => t.Index) + 1;
            long[] stepTimeQueue = CurrentTransmission.MainTestScenario.GetStepTimesArray();
            foreach (var pres in CurrentTransmission.Pressures)
            {
                DataResult currDR = new DataResult(pres.Index);
                var currDataResult = full_collection.FirstOrDefault(t => t.Index == pres.Index);
                if (currDataResult == null) continue;
                for (int i = minInd; i < maxInd; i++)
                {
                    // DataPoint times and stepTimeQueue values are compared directly, so both must
                    // be in the same units.
                    var dp = currDataResult.Result.LastOrDefault(t => t.Time <= stepTimeQueue[i]);
                    if (dp != null)
                        currDR.Result.Add(dp);
                }
                av_collection.Add(currDR);
            }
        }

        /// <summary>
        /// Static variant used for master data. It works from a given scenario and channel list
        /// instead of CurrentTransmission. Unlike the instance version, it stamps each point with
        /// the step's time from stepTimeQueue rather than the sample's own time. It builds
        /// DataResult entries for every channel list, including solenoids.
        /// </summary>
        private static void ProcessAverageResult(HTCTestScenario scenario, List<IMeasureResult> full_collection, List<IMeasureResult> av_collection, List<IMeasuredObject> pList)
        {
            if (scenario == null || scenario.Steps == null || scenario.Steps.Count < 1) return;
            int minInd = scenario.Steps.Min(t => t.Index);
            int maxInd = scenario.Steps.Max(t => t.Index) + 1;
            long[] stepTimeQueue = scenario.GetStepTimesArray();
            foreach (var item in pList)
            {
                DataResult currDR = new DataResult(item.Index);
                var currDataResult = full_collection.FirstOrDefault(t => t.Index == item.Index);
                if (currDataResult == null) continue;
                for (int i = minInd; i < maxInd; i++)
                {
                    var dp = currDataResult.Result.LastOrDefault(t => t.Time <= stepTimeQueue[i]);
                    if (dp != null)
                        currDR.Result.Add(new DataPoint() { Time = stepTimeQueue[i], Value = dp.Value });
                }
                av_collection.Add(currDR);
            }
        }

        /// <summary>
        /// Same per-step reduction as ProcessAverageResult, applied to the profile's solenoid
        /// channels and producing PWMResult entries.
        /// </summary>
        private void ProcessAveragePWMResult(List<IMeasureResult> full_collection, List<IMeasureResult> av_collection)
        {
            if (CurrentTransmission.MainTestScenario.Steps.Count < 1) return;
            int minInd = CurrentTransmission.MainTestScenario.Steps.Min(t => t.Index);
            int maxInd = CurrentTransmission.MainTestScenario.Steps.Max(t => t.Index) + 1;
            long[] stepTimeQueue = CurrentTransmission.MainTestScenario.GetStepTimesArray();
            foreach (var sol in CurrentTransmission.Solenoids)
            {
                PWMResult currDR = new PWMResult(sol.Index);
                var currDataResult = full_collection.FirstOrDefault(t => t.Index == sol.Index);
                if (currDataResult == null) continue;
                for (int i = minInd; i < maxInd; i++)
                {
                    var dp = currDataResult.Result.LastOrDefault(t => t.Time <= stepTimeQueue[i]);
                    if (dp != null)
                        currDR.Result.Add(dp);
                }
                av_collection.Add(currDR);
            }
        }

        /// <summary>
        /// Builds the run results from a saved TestResult instead of the worker. It keeps only
        /// channels present in the profile, in profile order, then builds the per-step series
        /// synchronously on the calling thread.
        /// </summary>
        private void ProcessData(TestResult loadedResult)
        {
            if (CurrentTransmission == null) return;
            DataResults.Clear();
            PWMResults.Clear();
            AverageDataResults.Clear();
            AveragePWMResults.Clear();
            foreach (var pres in CurrentTransmission.Pressures)
            {

                var foundedResult = loadedResult.DataResults.FirstOrDefault(t => t.Index == pres.Index);
                if (foundedResult != null)
                {
                    DataResults.Add(foundedResult);
                }
            }

            foreach (var sol in CurrentTransmission.Solenoids)
            {

                var foundedResult = loadedResult.PWMResults.FirstOrDefault(t => t.Index == sol.Index);
                if (foundedResult != null)
                {
                    PWMResults.Add(foundedResult);
                }
            }
            ProcessAverageResult(DataResults, AverageDataResults);
            ProcessAveragePWMResult(PWMResults, AveragePWMResults);
        }

        /// <summary>
        /// Fills the Master lists from a loaded result using the current profile's scenario and
        /// channels.
        /// </summary>
        private Task ProcessMasterData(TestResult loadedResult)
        {
            return ProcessMasterDataGen(CurrentTransmission, loadedResult, MasterDataResults, AverageMasterDataResults, MasterPWMResults, AverageMasterPWMResults);
           
        }

        /// <summary>
        /// Unlike ProcessData(TestResult), this copies every channel of the loaded result, even
        /// ones the profile lacks; the per-step reduction covers only profile channels. A null
        /// profile leaves all four lists untouched. The two reductions run in parallel on separate
        /// output lists.
        /// </summary>
        private static async Task ProcessMasterDataGen(GearBoxProfile profile, TestResult loadedResult, List<IMeasureResult> dataResults, List<IMeasureResult> dataAverageResults, List<IMeasureResult> pwmResults, List<IMeasureResult> pwmAverageResults)
        {
            if (profile == null)
                return;
            dataResults.Clear();
            dataResults.AddRange(loadedResult.DataResults.Cast<IMeasureResult>());
            pwmResults.Clear();
            pwmResults.AddRange(loadedResult.PWMResults.Cast<IMeasureResult>());
            dataAverageResults.Clear();
            pwmAverageResults.Clear();
            List<Task> mTasks = new List<Task>();
            mTasks.Add(Task.Run(() =>
             {
                 ProcessAverageResult(profile.MainTestScenario, dataResults, dataAverageResults, profile.Pressures.Cast<IMeasuredObject>().ToList());
             }));
            mTasks.Add(Task.Run(() =>
            {
                ProcessAverageResult(profile.MainTestScenario, pwmResults, pwmAverageResults, profile.Solenoids.Cast<IMeasuredObject>().ToList());
            }));
            await Task.WhenAll(mTasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Chooses the first range for the mode, starting after index (-1 means from the
        /// beginning). Auto and Auto2 take their own mode's steps, and DataCollect takes
        /// NextSteps(index, true). In each of these the range is left as it was if nothing is
        /// found, and manual currents are disabled. Manual only refreshes the Up/Down buttons and
        /// enables currents.
        /// </summary>
        public void ProcessNextSteps(int index = -1)
        {
            if (CurrentTransmission == null) return;
            switch (WorkMode)
            {
                case WorkMode.Auto:
                    List<Step> stepsToProcess = CurrentTransmission.MainTestScenario.AutoModeSteps(index);
                    _workPageViewModel.IsManualCurrentsControlEnabled = false;
                    if (stepsToProcess != null && stepsToProcess.Count > 0)
                    {
                        StepIndexStart = stepsToProcess.First().Index;
                        StepIndexEnd = stepsToProcess.Last().Index;
                    }
                    break;
                case WorkMode.Auto2:
                    stepsToProcess = CurrentTransmission.MainTestScenario.AutoModeSteps2(index);
                    _workPageViewModel.IsManualCurrentsControlEnabled = false;
                    if (stepsToProcess != null && stepsToProcess.Count > 0)
                    {
                        StepIndexStart = stepsToProcess.First().Index;
                        StepIndexEnd = stepsToProcess.Last().Index;
                    }
                    break;
                case WorkMode.DataCollect:
                    stepsToProcess = CurrentTransmission.MainTestScenario.NextSteps(index, true);
                    _workPageViewModel.IsManualCurrentsControlEnabled = false;
                    if (stepsToProcess != null && stepsToProcess.Count > 0)
                    {
                        StepIndexStart = stepsToProcess.First().Index;
                        StepIndexEnd = stepsToProcess.Last().Index;
                    }
                    break;
                case WorkMode.Manual:
                    ValidateManualNextPrevButtons();
                    _workPageViewModel.IsManualCurrentsControlEnabled = true;
                    break;
                case WorkMode.SolenoidTest:
                    break;
                default:
                    break;
            }
        }

       
        /// <summary>
        /// Starts the range StepIndexStart..StepIndexEnd. CheckStartEndIndexes first moves or clips
        /// the window. The worker's clock is then set to the total duration of earlier steps,
        /// CurrentStep is updated on the UI thread, and the same start command goes out on both
        /// serial channels before IsWorking is set.
        /// </summary>
        private void ProcessCurrentStepsAndStart()
        {
            if (CurrentTransmission == null) return;
            CheckStartEndIndexes();
            
            if (StepIndexStart > -1 && StepIndexEnd > -1)
            {
                int ind = StepIndexStart;
                var allPreviousSteps = CurrentTransmission.MainTestScenario.Steps.Where(t => t.Index < ind).ToList();
                // When moving down, the start step itself counts toward the shift, so the clock
                // begins at that step's end: three 1 s steps 0..2 and start 2 give 3000 instead of
                // 2000.
                if(_spWorker.IsNegativeTimeCounter)
                    allPreviousSteps = CurrentTransmission.MainTestScenario.Steps.Where(t => t.Index <= ind).ToList();
                int timeShift = 0;
                if (allPreviousSteps != null && allPreviousSteps.Count > 0)
                {
                    timeShift = (int)(allPreviousSteps.Sum(t => t.Duration) * 1000);
                }
                _spWorker.SyncTimeCounters(timeShift);
                // Invoke blocks until the UI update finishes, so CurrentStep is already set when
                // the start command goes out.
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
                {
                    CurrentStep = CurrentTransmission.MainTestScenario.Steps.FirstOrDefault(t => t.Index == StepIndexStart);
                    _workPageViewModel.UpdateSolenoidsDutyValues();
                }));

                // Indices are sent relative to the loaded window: with StepShift 600, the range
                // 605..620 goes out as 5..20.
                _spWorker.SendComandSerial1(SerialPort.Commands.StartCommand((ushort)(StepIndexStart - StepShift), (ushort)(StepIndexEnd - StepShift)));
                _spWorker.SendComandSerial2(SerialPort.Commands.StartCommand((ushort)(StepIndexStart - StepShift), (ushort)(StepIndexEnd - StepShift)));
                _workPageViewModel.IsWorking = true;
            }

        }

        /// <summary>
        /// Applies only to large profiles. Moving up, a start above threshold-10 loads the next
        /// window and checks again, while a range that starts inside but ends past that point has
        /// its end clipped to threshold-9: at 610, the range 590..620 becomes 590..601. Moving down
        /// with StepShift above 0, a start below threshold-600 loads the previous window, and an
        /// end below it is clipped: at 1210, the range 620..590 becomes 620..601.
        /// </summary>
        private void CheckStartEndIndexes()
        {
            if (_isLargeProfile)
            {
                if (_actualSteps != null && _actualSteps.Count > 0)
                {
                    if (!_spWorker.IsNegativeTimeCounter)
                    {
                        if (StepIndexStart > (_stepThreshold - 10))
                        {
                            // The recursion stops when UpdateActualSteps finds no steps, or when
                            // the start lands inside the new window.
                            if (UpdateActualSteps())
                                CheckStartEndIndexes();
                        }
                        else
                        {
                            if (StepIndexEnd > (_stepThreshold - 10))
                            {
                                StepIndexEnd = _stepThreshold - 9;
                                _needToResendConfig = true;
                            }
                        }
                    }
                    else
                    {
                        if ((StepShift > 0) && (StepIndexStart < (_stepThreshold - 600)))
                        {
                            if (UpdateActualSteps())
                                CheckStartEndIndexes();
                        }
                        else
                        {
                            if ((StepShift > 0) && (StepIndexEnd < (_stepThreshold - 600)))
                            {
                                StepIndexEnd = _stepThreshold - 609;
                                _needToResendConfig = true;
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Selects the steps of the next window in the direction of travel: moving up, indices
        /// above threshold-11 and below threshold+601 (with threshold 610, steps 600 to 1210);
        /// moving down, the same range 1200 lower (with threshold 1210, steps 0 to 610). The
        /// threshold and StepShift then move by 600 in the direction of travel. If no steps fall in
        /// that range, nothing changes and the method returns false, which stops the recursion in
        /// CheckStartEndIndexes.
        /// </summary>
        private bool UpdateActualSteps()
        {
            int windowBase = _spWorker.IsNegativeTimeCounter ? _stepThreshold - 1200 : _stepThreshold;
            // In the downward case windowBase is the threshold minus 1200, so the range ends up
            // 600 below the current window. Both bounds are exclusive.
            var checkList = CurrentTransmission.MainTestScenario.Steps.Where(t => (t.Index > windowBase - 11) && (t.Index < (windowBase + 601))).ToList();
            if (checkList.Count > 0)
            {
                _actualSteps = checkList;
                if (!_spWorker.IsNegativeTimeCounter)
                {
                    _stepThreshold += 600;
                    StepShift += 600;
                }
                else
                {
                    _stepThreshold -= 600;
                    StepShift -= 600;
                }
                // Data exchange is paused while the window is written, and the two sleeps block
                // the calling thread for 400 ms in total.
                _spWorker.SendStopDataExchange();
                Thread.Sleep(300);
                WorkPageViewModel.SendStepsRangeToDevice(_spWorker, _actualSteps);
                _spWorker.SendStartDataExchange();
                Thread.Sleep(100);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Up is enabled only if steps follow CurrentStep, and Down only if steps precede it; with
        /// no CurrentStep both lists are asked for from index -1. CurrentTransmission must be set.
        /// </summary>
        private void ValidateManualNextPrevButtons()
        {
            int index = -1;
            if (CurrentStep != null)
            {
                index = CurrentStep.Index;
            }
            var prevList = CurrentTransmission.MainTestScenario.PreviousSteps(index);
            var nextList = CurrentTransmission.MainTestScenario.NextSteps(index);
            if (nextList == null || nextList.Count == 0)
            {
                _workPageViewModel.IsManualUp = false;
            }
            else
            {
                _workPageViewModel.IsManualUp = true;
            }
            if (prevList == null || prevList.Count == 0)
            {
                _workPageViewModel.IsManualDown = false;
            }
            else
            {
                _workPageViewModel.IsManualDown = true;
            }
        }

        /// <summary>
        /// Returns the ranges and the worker to the idle state: no range, no CurrentStep, a forward
        /// clock at 0, an empty buffer and cleared flags. The loaded window (StepShift,
        /// _stepThreshold) is left as it is.
        /// </summary>
        private void ResetTest()
        {
            StepIndexStart = -1;
            StepIndexEnd = -1;
            CurrentStep = null;
            _spWorker.IsNegativeTimeCounter = false;
            _spWorker.ResetBuffer();
            _spWorker.ResetTestFlags();
            _spWorker.SyncTimeCounters(0);
        }

        /// <summary>
        /// Modal dialog: a null NewUserSettings after it closes means nothing is applied.
        /// </summary>
        private void ShowSettingsWindow(object param)
        {
            UserSettingsViewModel usvm = new UserSettingsViewModel(this, CurrentUserSettings);
            UserSettingsWindow usw = new UserSettingsWindow(usvm);
            usw.ShowDialog();
            if (usvm.NewUserSettings != null)
            {
                AcceptUserSettings(usvm.NewUserSettings);
            }
        }

        /// <summary>
        /// Saves the new settings and applies them to the live graph if it exists, with the
        /// notification shown meanwhile. With no graph, WhenAll on an empty list completes at once.
        /// </summary>
        private async void AcceptUserSettings(UserSettings uSettings)
        {
            NotificationViewModel.Message = "Accept user settings";
            NotificationViewModel.IsVisible = true;
            CurrentUserSettings = uSettings;
            SaveUserSettings();
            List<Task> tasks = new List<Task>();
            if (_lgViewModel != null)
            {
                tasks.Add(_lgViewModel.ApplyUserSettings());
            }
            await Task.WhenAll(tasks);
            NotificationViewModel.IsVisible = false;
        }

        /// <summary>
        /// Writes to the application's folder under the user's LocalApplicationData.
        /// </summary>
        private void SaveUserSettings()
        {
            var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.AppName, Constants.UserSettingsFileName);
            CurrentUserSettings.SaveTo(settingsPath);

        }

        /// <summary>
        /// Keeps at most one live window: a second call restores a minimized window and activates
        /// it. The graph view model outlives the window, so its state carries over to the next one.
        /// </summary>
        private void ShowLiveViewWindow(object param)
        {
            if (_liveWindow == null)
            {
                if (_lgViewModel == null)
                {
                    _lgViewModel = new LiveGraphViewModel(this);
                }
                _liveWindow = new LiveGraphsWindow(_lgViewModel);
                _liveWindow.Owner = App.Current.MainWindow;
                _liveWindow.Closing += _liveWindow_Closing;
                _liveWindow.Closed += _liveWindow_Closed;
                _liveWindow.Show();
            }
            else
            {
                if (_liveWindow.WindowState == WindowState.Minimized)
                    _liveWindow.WindowState = WindowState.Normal;
                _liveWindow.Activate();
            }
        }


        /// <summary>
        /// Bindings are cleared while the window is closing; Closed then drops the reference so the
        /// next call builds a new window.
        /// </summary>
        void _liveWindow_Closing(object sender, CancelEventArgs e)
        {
            _liveWindow.ClearBindingController();
        }

        void _liveWindow_Closed(object sender, EventArgs e)
        {
            _liveWindow = null;
        }

        #region DataSend

        /// <summary>
        /// Sends the current AO values as two commands built by the summary view model, one for
        /// each serial channel.
        /// </summary>
        private void SendAOValuesToController()
        {
            _spWorker.SendComandSerial1(_aoControlViewModel.CommandToSend());
            _spWorker.SendComandSerial2(_aoControlViewModel.CommandToSend2());
        }

        /// <summary>
        /// Ramps the four AO values from their current values to the step's values over
        /// settings.Time, one increment per 100 of Time, and sends each increment twice 20 ms
        /// apart. It then sets the exact targets. Time 500 gives 5 steps: four increments of a
        /// fifth of the difference, then the target. A Time below 200 skips the ramp and jumps
        /// straight to the targets. Disabled outputs are passed as null.
        /// </summary>
        private async Task SetAOOutputs(AnalogOutputsSettings settings)
        {
            if (settings == null || settings.AnalogOutputs == null || settings.AnalogOutputs.Count != 4 || !settings.IsEnabled) return;
            int numberOfSteps = settings.Time / 100;
            numberOfSteps = numberOfSteps < 1 ? 1 : numberOfSteps;
            double[] shifts = new double[4];
            shifts[0] = (settings.AnalogOutputs[0].Value - AOControlViewModel.AO0.CurrentValue) / numberOfSteps;
            shifts[1] = (settings.AnalogOutputs[1].Value - AOControlViewModel.AO1.CurrentValue) / numberOfSteps;
            shifts[2] = (settings.AnalogOutputs[2].Value - AOControlViewModel.AO2.CurrentValue) / numberOfSteps;
            shifts[3] = (settings.AnalogOutputs[3].Value - AOControlViewModel.AO3.CurrentValue) / numberOfSteps;

            for (int i = 0; i < (numberOfSteps - 1); i++)
            {
                AOControlViewModel.SetAllValues(settings.AnalogOutputs[0].IsEnabled ? (double?)(AOControlViewModel.AO0.CurrentValue + shifts[0]) : null,
                    settings.AnalogOutputs[1].IsEnabled ? (double?)(AOControlViewModel.AO1.CurrentValue + shifts[1]) : null,
                    settings.AnalogOutputs[2].IsEnabled ? (double?)(AOControlViewModel.AO2.CurrentValue + shifts[2]) : null,
                    settings.AnalogOutputs[3].IsEnabled ? (double?)(AOControlViewModel.AO3.CurrentValue + shifts[3]) : null);
                SendAOValuesToController();
                await Task.Delay(20);
                SendAOValuesToController();
                await Task.Delay(100);
            }
            if (settings.AnalogOutputs[0].IsEnabled)
            {
                AOControlViewModel.AO0.CurrentValue = settings.AnalogOutputs[0].Value;
            }
            if (settings.AnalogOutputs[1].IsEnabled)
            {
                AOControlViewModel.AO1.CurrentValue = settings.AnalogOutputs[1].Value;
            }
            if (settings.AnalogOutputs[2].IsEnabled)
            {
                AOControlViewModel.AO2.CurrentValue = settings.AnalogOutputs[2].Value;
            }
            if (settings.AnalogOutputs[3].IsEnabled)
            {
                AOControlViewModel.AO3.CurrentValue = settings.AnalogOutputs[3].Value;
            }

            // The final values are also sent twice, 20 ms apart, like each ramp increment.
            SendAOValuesToController();
            await Task.Delay(20);
            SendAOValuesToController();
            await Task.Delay(100);
        }
        #endregion

        /// <summary>
        /// Runs when the controller confirms a start. On the UI thread it sets CurrentStep to the
        /// range start, enables live step following, and starts the live graph timer in the Auto
        /// modes. It is ignored during sync recovery, without a profile, or after a user stop.
        /// </summary>
        private void _spWorker_TestStartHandler(object sender, EventArgs e)
        {
            if (_spWorker.IsDataSyncError) return;
            if (CurrentTransmission == null) return;
            if (_stopPressed) return;
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                CurrentStep = CurrentTransmission.MainTestScenario.Steps.FirstOrDefault(t => t.Index == StepIndexStart);
                _workPageViewModel.UpdateSolenoidsDutyValues();
                IsStepLiveUpdate = true;
                if (WorkMode == WorkMode.Auto || WorkMode == WorkMode.Auto2)
                {
                    _timerUpdateLive.Start();
                }
            }));
        }

        public void ClearAllData()
        {
            AverageDataResults.Clear();
            AverageMasterDataResults.Clear();
            AveragePWMResults.Clear();
            AverageMasterPWMResults.Clear();
            MasterDataResults.Clear();
            DataResults.Clear();
            MasterPWMResults.Clear();
            PWMResults.Clear();
        }

        /// <summary>
        /// Returns an empty string for a usable profile and a message otherwise; callers test for
        /// emptiness rather than for null.
        /// </summary>
        private string ValidateProfile(GearBoxProfile profile)
        {
            if (profile == null)
            {
                return "Profile is null.";
            }
            if (profile.MainTestScenario == null || profile.MainTestScenario.Steps == null || profile.MainTestScenario.Steps.Count == 0)
            {
                return "Main Test Scenario is Empty.";
            }
            return string.Empty;
        }

        /// <summary>
        /// Resends the first window (steps below index 611, sorted by index) when a large profile
        /// has moved away from it, or when forceReset is set. It resets StepShift and
        /// _stepThreshold before the send.
        /// </summary>
        private async Task ResetActualSteps(bool forceReset = false)
        {
            if ((StepShift != 0) | forceReset)
            {
                StepShift = 0;
                _stepThreshold = 610;
                _actualSteps = CurrentTransmission.MainTestScenario.Steps.Where(t => (t.Index < 611)).OrderBy(t => t.Index).ToList();
                await SendStepsRangeToDevice(_spWorker, _actualSteps);
            }
        }

        /// <summary>
        /// Runs on a pool thread. It pauses data exchange, waits 300 ms, writes the steps, restarts
        /// the exchange and waits 200 ms, so an awaiting caller resumes only after that last pause.
        /// </summary>
        private static Task SendStepsRangeToDevice(ISPWorker spWorker, List<Step> listToSend)
        {
            return Task.Run(async () =>
            {
                spWorker.SendStopDataExchange();
                await Task.Delay(300);                             
                WorkPageViewModel.SendStepsRangeToDevice(spWorker, listToSend);
                spWorker.SendStartDataExchange();
                await Task.Delay(200);              
            });
        }

        /// <summary>
        /// ProcessNextSteps picks the range from the beginning (-1) before the worker's buffer and
        /// flags are reset and the start command is sent.
        /// </summary>
        private void StartTest()
        {
            ProcessNextSteps();
            _spWorker.ResetBuffer();
            _spWorker.ResetTestFlags();
            ProcessCurrentStepsAndStart();
        }

        /// <summary>
        /// For follow-on ranges the worker's buffer is kept, so DataCollect samples from successive
        /// ranges stay together; only the test flags are reset.
        /// </summary>
        private void ContinueWork()
        {
            _spWorker.ResetTestFlags();
            ProcessCurrentStepsAndStart();
        }

        /// <summary>
        /// Sends the stop command on both serial channels. The TestStop event that follows, with
        /// _stopPressed set, does the cleanup.
        /// </summary>
        private void StopTest()
        {
            _spWorker.SendComandSerial1(SerialPort.Commands.StopCommand());
            _spWorker.SendComandSerial2(SerialPort.Commands.StopCommand());
        }


        /// <summary>
        /// MainConfiguration.xml is read from the current directory. If it is missing, the user is
        /// told, and returning false makes the constructor shut the application down.
        /// </summary>
        private bool InitAppData()
        {
            if (!File.Exists("MainConfiguration.xml"))
            {
                MessageBox.Show("Main configuration file not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                return false;
            }
            LoadCurrentConfig();
            _workPageViewModel.IsShowSpamButtons = _currentMainConfig.IsSpamButtons;
            // A positive RMSPWM sets the worker's filter depth, otherwise 10 is used, the same
            // rule ProcessData follows.
            _spWorker.LoadSerialPortConfig(_currentMainConfig.SPConfiguration, _currentMainConfig.RMSPWM > 0 ? _currentMainConfig.RMSPWM : 10); 
            _workPageViewModel.SerialPort1IsOpen = _spWorker.IsSerialPort1Opened;            
            _workPageViewModel.SerialPort2IsOpen = _spWorker.IsSerialPort2Opened;
            return true;
        }
        private void LoadCurrentConfig()
        {
            _currentMainConfig = Configuration.LoadMainConfig("MainConfiguration.xml");
        }

        #region ICommands
        /// <summary>
        /// Each getter read returns a new RelayCommand. This one sends the AO commands twice, 20 ms
        /// apart, as SetAOOutputs does.
        /// </summary>
        public ICommand SendAOValuesCommand
        {
            get
            {
                return new RelayCommand(async (arg) =>
                {
                    _spWorker.SendComandSerial1(_aoControlViewModel.CommandToSend());
                    _spWorker.SendComandSerial2(_aoControlViewModel.CommandToSend2());
                    await Task.Delay(20).ConfigureAwait(false);
                    _spWorker.SendComandSerial1(_aoControlViewModel.CommandToSend());
                    _spWorker.SendComandSerial2(_aoControlViewModel.CommandToSend2());
                });
            }
        }
        public ICommand ShowSettingsWindowCommand
        {
            get
            {
                return new RelayCommand((o) => ShowSettingsWindow(o));
            }
        }
        public ICommand ShowLiveViewWindowCommand
        {
            get
            {
                return new RelayCommand((o) => ShowLiveViewWindow(o));
            }
        }

        /// <summary>
        /// Copies each page solenoid's expected test value and tolerance back into the matching
        /// profile solenoid, writes the profile to CurrentProfilePathFull and clears the dirty
        /// flag. Solenoids without a page entry keep their values.
        /// </summary>
        public ICommand SaveNewValuesInProfileCommand
        {
            get
            {
                return new RelayCommand((arg) =>
                    {
                        foreach (var sol in CurrentTransmission.Solenoids)
                        {
                            var solViewModel = _workPageViewModel.CurrentSolenoids.FirstOrDefault(t => t.Index == sol.Index);
                            if (solViewModel != null)
                            {
                                sol.ExpectedTestValue = solViewModel.ExpectedTestValue;
                                sol.Tolerance = (float)solViewModel.Tolerance;
                            }
                        }
                        CurrentTransmission.Save(CurrentProfilePathFull);
                        _workPageViewModel.IsDirtyProfile = false;
                    });
            }
        }

        /// <summary>
        /// Leaves solenoid test by switching all solenoids off and entering DataCollect, whose
        /// setter runs PrepareToStart.
        /// </summary>
        public ICommand ContinueTSModePressedCommand
        {
            get
            {
                return new RelayCommand((arg) =>
                {
                    _workPageViewModel.SetAllSolenoidsOff(null);
                    WorkMode = WorkMode.DataCollect;
                });
            }
        }

        public ICommand ContinueInfoMessageButtonPressedCommand
        {
            get
            {
                return new RelayCommand(ContinueInfoMessageButtonPressed);
            }
        }

        /// <summary>
        /// Opens the document with the program the shell associates with it; nothing happens when
        /// no path is set.
        /// </summary>
        public ICommand OpenDocumentFileCommand
        {
            get
            {
                return new RelayCommand(arg =>
                {
                    if (!String.IsNullOrEmpty(DocumentPath))
                    {
                        if (File.Exists(DocumentPath))
                        {
                            Process.Start(DocumentPath);
                        }
                        else
                        {
                            MessageBox.Show("Document file is not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                });
            }
        }

        public ICommand ManualModeUpCommand
        {
            get
            {
                return new RelayCommand(ManualModeUp);
            }
        }

        public ICommand ManualModeDownCommand
        {
            get
            {
                return new RelayCommand(ManualModeDown);
            }
        }

        /// <summary>
        /// Same start path as StartTestCommand, but leaves the navigation buttons enabled.
        /// </summary>
        public ICommand DebugStartCommand
        {
            get
            {
                return new RelayCommand(arg => StartTest());
            }
        }

        public ICommand DebugStopCommand
        {
            get
            {
                return new RelayCommand(arg => StopTest());
            }
        }

        /// <summary>
        /// Modal dialog that is closed by AcceptTransmission or CancelTransmission through
        /// _transmissionWindow.
        /// </summary>
        public ICommand ShowTransmissionSelection
        {
            get
            {
                return new RelayCommand(arg =>
                {
                    _gbsViewModel = GearBoxSelectionViewModel.ProcessProfileSelectionViewModel(this);
                    _transmissionWindow = new TransmissionSelection();
                    _transmissionWindow.DataContext = _gbsViewModel;
                    _transmissionWindow.ShowDialog();
                });
            }
        }

        public ICommand StartDataExchangeCommand
        {
            get
            {
                return new RelayCommand((arg) =>
                {
                    _spWorker.SendStartDataExchange();
                });
            }
        }

        public ICommand StopDataExchangeCommand
        {
            get
            {
                return new RelayCommand((arg) =>
                {
                    _spWorker.SendStopDataExchange();
                });
            }
        }

        public ICommand ShowModeSelection
        {
            get
            {
                return new RelayCommand((o) =>
                {
                    _wmsViewModel = new WorkModeViewModel(this);
                    _wmsWindow = new WorkModeSelection();
                    _wmsWindow.DataContext = _wmsViewModel;
                    _wmsWindow.ShowDialog();
                });
            }
        }

        /// <summary>
        /// Relies on ShowTransmissionSelection having created _transmissionWindow first.
        /// </summary>
        public ICommand CancelTransmission
        {
            get
            {
                return new RelayCommand((arg) =>
                {
                    _transmissionWindow.Close();
                    _gbsViewModel = null;
                });
            }
        }

        public ICommand CancelModeSelection
        {
            get
            {
                return new RelayCommand((o) =>
                    {
                        _wmsWindow.Close();
                        _wmsViewModel = null;
                    });
            }
        }

        /// <summary>
        /// Closes the mode dialog; an argument that isn't a WorkModeObject leaves the mode
        /// unchanged.
        /// </summary>
        public ICommand ModeSelectionCommand
        {
            get
            {
                return new RelayCommand((arg) =>
                {
                    _wmsWindow.Close();
                    _wmsViewModel = null;
                    WorkModeObject item = arg as WorkModeObject;
                    if (item != null)
                    {
                        WorkMode = item.WorkMode;
                        OnPropertyChanged("WorkModeName");
                    }
                });
            }
        }

        /// <summary>
        /// Loads the selected profile. It stops both timers and validates the profile, then pauses
        /// exchange twice and flushes both buffers before installing the profile. Next it rebuilds
        /// results, writes the steps to the device, reads Master.rslz if present, and switches to
        /// SolenoidTest before exchange restarts. On an invalid profile only _timer is restarted
        /// and the current profile stays.
        /// </summary>
        public ICommand AcceptTransmission
        {
            get
            {
                return new RelayCommand(
                    async (arg) =>
                {
                    NotificationViewModel.Message = "Loading profile";
                    NotificationViewModel.IsVisible = true;
                    _transmissionWindow.Close();
                    _timerUpdateLive.Stop();
                    _timer.Stop();
                    GearBoxProfile profileToLoad = null;
                    // With no selection, profileToLoad stays null and validation rejects it.
                    if (_gbsViewModel.SelectedTransmission != null)
                    {
                        profileToLoad = Common.Entities.Configuration.OpenProfile(_gbsViewModel.SelectedTransmission.ConfigPath);
                    }
                    string profile_validation_result = ValidateProfile(profileToLoad);
                    if (!string.IsNullOrEmpty(profile_validation_result))
                    {
                        MessageBox.Show(string.Format("Can't load selected profile!{0}Error: {1}", Environment.NewLine, profile_validation_result), "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                        NotificationViewModel.IsVisible = false;
                        _timer.Start();
                        return;
                    }
                    // Up to 611 steps are sent to the device whole; more than that switches to
                    // windows of 600 starting at indices 0..610.
                    _isLargeProfile = profileToLoad.MainTestScenario.Steps.Count > 611;
                    _actualSteps.Clear();
                    _stepThreshold = 610;
                    StepShift = 0;
                    #region Делаем подедующие вещи: Останавливаем процесс обмена, грузим Транскомиссию, Перегружаем Сериал порты
                    _spWorker.SendStopDataExchange();
                    await Task.Delay(200);
                    _spWorker.SendStopDataExchange();
                    await Task.Delay(400);
                    _spWorker.DiscardInBuffer();
                    _spWorker.DiscardOutBuffer();
                    CurrentTransmission = profileToLoad;
                    DocumentPath = _gbsViewModel.SelectedTransmission.DocumentPath;
                    CurrentProfilePath = Path.GetDirectoryName(_gbsViewModel.SelectedTransmission.ConfigPath);
                    CurrentProfilePathFull = _gbsViewModel.SelectedTransmission.ConfigPath;
                    _workPageViewModel.IsOpenDocButtonEnabled = !String.IsNullOrEmpty(DocumentPath);
                    #endregion
                    #region Последующие вещи в паралельных тасках Загрузка конфига на устройство + Обработка дефаулт результата интересов. Ждем окончания.
                    List<Task> tasks = new List<Task>();
                    _gbsViewModel = null;
                    _workPageViewModel.CurrentScenario = CurrentTransmission.MainTestScenario;
                    ClearAllData();
                    await ProcessData();
                    if (!_isLargeProfile)
                    {
                        _actualSteps = CurrentTransmission.MainTestScenario.Steps;
                    }
                    else
                    {
                        // First window: every step with index up to _stepThreshold (610)
                        // inclusive, in scenario order.
                        _actualSteps.AddRange(CurrentTransmission.MainTestScenario.Steps.Where(t => t.Index < (_stepThreshold + 1)));
                    }
                    // The device load runs while the Master file is read and processed; both
                    // finish before the mode changes.
                    tasks.Add(_workPageViewModel.LoadCurrentProfile(_actualSteps)); 
                    if(File.Exists(Path.Combine(Path.GetDirectoryName(CurrentProfilePathFull), "Master.rslz")))
                    {
                        TestResult res = await Task.Run(()=> {return Common.Entities.Configuration.OpenFileResult(Path.Combine(Path.GetDirectoryName(CurrentProfilePathFull), "Master.rslz")); });
                        await ProcessMasterData(res); 
                    }
                    await Task.WhenAll(tasks);
                    await _lgViewModel.ResetState();
                    await Application.Current.Dispatcher.BeginInvoke((Action)(() => 
                    {
                        // Setting WorkMode runs PrepareToStart, so it happens only after the steps
                        // are on the device and the graph is reset.
                        WorkMode = WorkMode.SolenoidTest;
                    }));
                    NotificationViewModel.IsVisible = false;
                    _spWorker.ResetDataSyncError();
                    _spWorker.DiscardInBuffer();
                    _spWorker.DiscardOutBuffer();
                    _spWorker.SendStartDataExchange();
                    // SolenoidTest leaves Start disabled through PrepareToStart; Reports and mode
                    // selection follow whether a profile is loaded.
                    _workPageViewModel.ReportsButton.IsEnabled = _workPageViewModel.SelectModeButton.IsEnabled = CurrentTransmission != null;
                    _timer.Start();
                    #endregion
                });
            }
        }

        public ICommand ExitFromApplication
        {
            get
            {
                return new RelayCommand(arg =>
                {
                    App.Current.MainWindow.Close();
                    App.Current.Shutdown();
                });
            }
        }

        /// <summary>
        /// Locks the navigation buttons for the run; the TestStop handler enables them again.
        /// </summary>
        public ICommand StartTestCommand
        {
            get
            {
                return new RelayCommand(arg =>
                {
                    _workPageViewModel.StartTestButton.IsEnabled = false;
                    _workPageViewModel.SelectTransmissionButton.IsEnabled = false;
                    _workPageViewModel.SelectModeButton.IsEnabled = false;
                    _workPageViewModel.ReportsButton.IsEnabled = false;
                    StartTest();
                });
            }
        }
        /// <summary>
        /// Stop stays disabled until the TestStop handler processes the stop.
        /// </summary>
        public ICommand StopTestCommand
        {
            get
            {
                return new RelayCommand(arg =>
                {
                    _stopPressed = true;
                    _workPageViewModel.StopTestButton.IsEnabled = false;
                    StopTest();
                });
            }
        }
        #endregion

        /// <summary>
        /// In DataCollect it resumes with the next range after the message step. In Manual it
        /// enables Up/Down from CurrentStep and the manual currents again.
        /// </summary>
        private void ContinueInfoMessageButtonPressed(object param)
        {
            _workPageViewModel.InfoMessage.Hide();
            if (WorkMode == WorkMode.DataCollect && CurrentTransmission != null && CurrentTransmission.MainTestScenario != null && CurrentStep != null)
            {
                var list = CurrentTransmission.MainTestScenario.NextSteps(CurrentStep.Index, true);
                if (list != null && list.Count > 0)
                {
                    StepIndexStart = list.First().Index;
                    StepIndexEnd = list.Last().Index;
                    ContinueWork();
                }
            }
            if (WorkMode == Common.WorkMode.Manual)
            {
                ValidateManualNextPrevButtons();
                _workPageViewModel.IsManualCurrentsControlEnabled = true;
            }
        }
        /// <summary>
        /// Locks the controls, then runs NextSteps from CurrentStep with the clock counting
        /// forward; the TestStop handler enables the controls again. If no steps follow, no range
        /// starts and the controls stay locked.
        /// </summary>
        private void ManualModeUp(object param)
        {
            _workPageViewModel.IsManualDown = false;
            _workPageViewModel.IsManualUp = false;
            _workPageViewModel.IsManualCurrentsControlEnabled = false;
            _workPageViewModel.ReportsButton.IsEnabled = false;
            _workPageViewModel.SelectModeButton.IsEnabled = false;
            _workPageViewModel.SelectTransmissionButton.IsEnabled = false;
            int ind = -1;
            if (CurrentStep != null)
            {
                ind = CurrentStep.Index;
            }
            var list = CurrentTransmission.MainTestScenario.NextSteps(ind);
            if (list != null && list.Count > 0)
            {
                _spWorker.IsNegativeTimeCounter = false;
                StepIndexStart = list.First().Index;
                StepIndexEnd = list.Last().Index;
                ContinueWork();
            }
        }

        /// <summary>
        /// Runs PreviousSteps with IsNegativeTimeCounter set. That makes CheckStartEndIndexes move
        /// the window downward and ProcessCurrentStepsAndStart count the start step in the clock
        /// shift.
        /// </summary>
        private void ManualModeDown(object param)
        {
            _workPageViewModel.IsManualDown = false;
            _workPageViewModel.IsManualUp = false;
            _workPageViewModel.IsManualCurrentsControlEnabled = false;
            _workPageViewModel.ReportsButton.IsEnabled = false;
            _workPageViewModel.SelectModeButton.IsEnabled = false;
            _workPageViewModel.SelectTransmissionButton.IsEnabled = false;
            int ind = -1;
            if (CurrentStep != null)
            {
                ind = CurrentStep.Index;
            }
            var list = CurrentTransmission.MainTestScenario.PreviousSteps(ind);
            if (list != null && list.Count > 0)
            {
                _spWorker.IsNegativeTimeCounter = true;
                StepIndexStart = list.First().Index;
                StepIndexEnd = list.Last().Index;
                ContinueWork();
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // Для определения избыточных вызовов

        /// <summary>
        /// Disposes the worker on the first call only; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_spWorker != null)
                        ((IDisposable)_spWorker).Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
