/*
 * Keeps two OxyPlot models: one for measured data (pressures) and one for PWM values (solenoids),
 * each with its own bottom X axis and left Y axis. ResetState rebuilds both models from the
 * parent's current transmission. It adds dashed master curves, built by averaging stored results,
 * and empty solid Channel series for live samples to go into. It also builds one toggle view-model
 * per channel, whose IsVisible and Color changes are pushed onto the matching series. The
 * UpdateAsync overloads append live samples (milliseconds turned into seconds, at most 500 points
 * per series), then scroll the shared X window and refit both Y axes. A one-slot semaphore keeps
 * live updates and ClearAllCurrentSeries from touching the point lists together. An update that
 * finds the slot taken is dropped, not queued.
 */
using HTControl.Common;
using HTControl.Common.Entities;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DataPoint = OxyPlot.DataPoint;

namespace HTControl.ViewModels
{
    public class LiveGraphViewModel : Controls.ViewModels.Common.ViewModelBase
    {
        // Held by one update or one clear at a time, so point lists are never changed by both.
        private readonly SemaphoreSlim _busy = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Toggle view-models for the pressure curves. Their PropertyChanged is wired to
        /// Item_PropertyChanged, which copies visibility and colour onto every series with the same
        /// Index.
        /// </summary>
        private List<LiveSeriesViewModel> _dataSeriesView;
        /// <summary>
        /// Toggle view-models for the solenoid curves. They have IsPWM set, so Item_PropertyChanged
        /// routes their changes to the PWM model.
        /// </summary>
        private List<LiveSeriesViewModel> _pwmSeriesView;
        private PlotModel _plotViewDataModel, _plotViewPWMModel;
        private AppViewModel _parent;

        /// <summary>
        /// Each model gets its own X and Y axis objects. The equal Key values ("MainX", "MainY")
        /// never clash because they sit in different models.
        /// </summary>
        private LinearAxis XDataAxis, XPWMAxis, YDataAxis, YPWMAxis;

        public bool IsBusy
        {
            // True while an update or a clear holds the single semaphore slot.
            get { return _busy.CurrentCount == 0; }
        }

        public List<LiveSeriesViewModel> DataSeriesView
        {
            get { return _dataSeriesView; }
            set { _dataSeriesView = value; OnPropertyChanged("DataSeriesView"); }
        }

        public List<LiveSeriesViewModel> PWMSeriesView
        {
            get { return _pwmSeriesView; }
            set { _pwmSeriesView = value; OnPropertyChanged("PWMSeriesView"); }
        }

        public PlotModel PlotViewDataModel 
        {
            get { return _plotViewDataModel; }
            set { _plotViewDataModel = value; OnPropertyChanged("PlotViewDataModel"); }
        }

        public PlotModel PlotViewPWMModel
        {
            get { return _plotViewPWMModel; }
            set { _plotViewPWMModel = value; OnPropertyChanged("PlotViewPWMModel"); }
        }

        /// <summary>
        /// Width in seconds of the initial X window. ResetState and ClearAllCurrentSeries recompute
        /// it through CalculateXFactor, which never returns more than 30. The live updates use it
        /// as the smallest upper X bound.
        /// </summary>
        private double xFactor = 30;               // Range for X axis of plotting graph in seconds

        private LiveGraphViewModel()
        {
            // The fields must be assigned before InitPlotViewModels, because that method reaches
            // the models through the property getters.
            _plotViewDataModel = new PlotModel();
            _plotViewPWMModel = new PlotModel();

            InitPlotViewModels();

            _dataSeriesView = new List<LiveSeriesViewModel>();
            _pwmSeriesView = new List<LiveSeriesViewModel>();
        }

        public LiveGraphViewModel(AppViewModel parent) : this()
        {
            _parent = parent;
        }

        private void InitPlotViewModels()
        {
            // Clearing first leaves each model with exactly the two axes added below.
            PlotViewDataModel.Series.Clear();
            PlotViewPWMModel.Series.Clear();
            PlotViewDataModel.Axes.Clear();
            PlotViewPWMModel.Axes.Clear();

            PlotViewDataModel.Culture = CultureInfo.InvariantCulture;
            PlotViewPWMModel.Culture = CultureInfo.InvariantCulture;

            XDataAxis = new LinearAxis() { Position = AxisPosition.Bottom, Key = "MainX", MinorGridlineStyle = LineStyle.None, MajorGridlineStyle = LineStyle.Solid };
            XPWMAxis = new LinearAxis() { Position = AxisPosition.Bottom, Key = "MainX", MinorGridlineStyle = LineStyle.None, MajorGridlineStyle = LineStyle.Solid };
            YDataAxis = new LinearAxis() { Position = AxisPosition.Left, Key = "MainY", MinorGridlineStyle = LineStyle.None, MajorGridlineStyle = LineStyle.Solid };
            YPWMAxis = new LinearAxis() { Position = AxisPosition.Left, Key = "MainY", MinorGridlineStyle = LineStyle.None, MajorGridlineStyle = LineStyle.Solid };
            PlotViewDataModel.LegendPlacement = PlotViewPWMModel.LegendPlacement = LegendPlacement.Outside;
            PlotViewDataModel.LegendPosition = PlotViewPWMModel.LegendPosition = LegendPosition.TopCenter;
            PlotViewDataModel.LegendOrientation = PlotViewPWMModel.LegendOrientation = LegendOrientation.Horizontal;
            // The legend stays hidden; which curves show is chosen through the toggle lists
            // instead.
            PlotViewDataModel.IsLegendVisible = PlotViewPWMModel.IsLegendVisible = false;

            PlotViewDataModel.Axes.Add(XDataAxis);
            PlotViewDataModel.Axes.Add(YDataAxis);
            PlotViewPWMModel.Axes.Add(XPWMAxis);
            PlotViewPWMModel.Axes.Add(YPWMAxis);

            // Passing true makes OxyPlot refresh its data before the first draw.
            PlotViewDataModel.InvalidatePlot(true);
            PlotViewPWMModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Removes only the live Channel points. The dotted master curves stay, and the axes are
        /// reset to the start of the run. A running live update is waited for first.
        /// </summary>
        public async Task ClearAllCurrentSeries()
        {
            // Unlike UpdateAsync, this waits for the slot. A clear requested during a live update
            // therefore runs once that update has released the semaphore.
            await _busy.WaitAsync().ConfigureAwait(false);

            var tasks = new List<Task>();
            tasks.Add(Task.Run(() =>
            {
                // Only series tagged Channel lose their points, so the ChannelM1 master curves
                // built by ProcessSeries stay. Every series that ProcessSeries adds carries the
                // DataSeriesDefinition tag this filter reads.
                PlotViewDataModel.Series.Where(t => (t.Tag as DataSeriesDefinition).Type == SeriesType.Channel).Select(t => t as LineSeries).ToList().ForEach(t => t.Points.Clear());
            }));
            tasks.Add(Task.Run(() =>
            {
                PlotViewPWMModel.Series.Where(t => (t.Tag as DataSeriesDefinition).Type == SeriesType.Channel).Select(t => t as LineSeries).ToList().ForEach(t => t.Points.Clear());
            }));
            await Task.WhenAll(tasks).ConfigureAwait(false);
            tasks.Clear();

            // With the live points gone, the new window comes from the master curves. For example,
            // a master curve ending at 12.4 s gives a window of 0..12.4, and one ending at 45 s
            // gives 0..30.
            xFactor = CalculateXFactor();
            // The Y top is the largest Y among visible series' points strictly inside (0,
            // xFactor). A visible series with no such point counts as 1, and with no visible
            // series the placeholder LineSeries also gives 1. The data axis adds 2 of headroom and
            // the PWM axis adds 1. For example, a visible maximum of 7.3 gives a data top of 9.3,
            // and nothing visible gives 3.
            double yMaxData = PlotViewDataModel.Series.Where(t => t.IsVisible).Select(t => t as LineSeries).DefaultIfEmpty(new LineSeries()).Select(t => t.Points.Where(t3 => (t3.X < xFactor) && (t3.X > 0)).Select(t3 => t3.Y).DefaultIfEmpty(1).Max()).Max() + 2;
            double yMaxPWM = PlotViewPWMModel.Series.Where(t => t.IsVisible).Select(t => t as LineSeries).DefaultIfEmpty(new LineSeries()).Select(t => t.Points.Where(t3 => (t3.X < xFactor) && (t3.X > 0)).Select(t3 => t3.Y).DefaultIfEmpty(1).Max()).Max() + 1;

            tasks.Add(Task.Run(() => 
            {
                XDataAxis.Zoom(0, xFactor);
                // The lower bound of -0.5 keeps a zero-valued line clear of the bottom edge.
                YDataAxis.Zoom(-0.5, yMaxData);
                PlotViewDataModel.InvalidatePlot(false);
            }));

            tasks.Add(Task.Run(() =>
            {
                XPWMAxis.Zoom(0, xFactor);
                YPWMAxis.Zoom(-0.5, yMaxPWM);
                PlotViewPWMModel.InvalidatePlot(false);
            }));

            await Task.WhenAll(tasks).ConfigureAwait(false);  

            // Released only after both axis updates finish, so a following update sees the reset
            // window.
            _busy.Release();
        }

        /// <summary>
        /// Live update for a single device. Time is in milliseconds, and the value lists are
        /// matched to series by position. Wait(0) returns at once, so a sample that arrives while
        /// another update or a clear holds the slot is discarded. Callers cannot await this method.
        /// </summary>
        public async void UpdateAsync(double time, List<double> dataValues, List<double> pwmValues)
        {
            if (!_busy.Wait(0)) return;
            await Task.Run(() =>
                {
                    // Points are appended before the window is computed, so the Y fit already
                    // includes the new sample.
                    AddPoints(PlotViewDataModel, PlotViewPWMModel, time, dataValues, pwmValues);

                }).ConfigureAwait(false);          

            await Task.Run(() =>
            {
                // The window spans 15 s each side of the newest sample. For example, 40000 ms
                // gives 25..55. For 5000 ms, the min of -10 is raised to 0 and the max of 20 is
                // raised to xFactor, giving 0..30, so the plot does not scroll until the run
                // passes the initial width.
                double min = (time / 1000) - 15;        // <- 15 is the step for shift
                double max = (time / 1000) + 15;
                if (min < 0)
                {
                    min = 0;
                }
                if (max < xFactor)
                {
                    max = xFactor;
                }

                // Same Y fit as in ClearAllCurrentSeries, but only over points strictly inside the
                // current window.
                double yMaxData = PlotViewDataModel.Series.Where(t => t.IsVisible).Select(t => t as LineSeries).DefaultIfEmpty(new LineSeries()).Select(t => t.Points.Where(t3 => t3.X < max && t3.X > min).Select(t3 => t3.Y).DefaultIfEmpty(1).Max()).Max() + 2;
                double yMaxPWM = PlotViewPWMModel.Series.Where(t => t.IsVisible).Select(t => t as LineSeries).DefaultIfEmpty(new LineSeries()).Select(t => t.Points.Where(t3 => (t3.X < max) && (t3.X > min)).Select(t3 => t3.Y).DefaultIfEmpty(1).Max()).Max() + 1;

                XDataAxis.Zoom(min, max);
                // Both X axes get the same window, so the data and PWM plots stay aligned in time.
                XPWMAxis.Zoom(min, max);

                YPWMAxis.Zoom(-0.5, yMaxPWM);
                YDataAxis.Zoom(-0.5, yMaxData);
                PlotViewDataModel.InvalidatePlot(false);
                PlotViewPWMModel.InvalidatePlot(false);
            }).ConfigureAwait(false);
            
            // Released only after both redraw requests, so the next sample starts from a finished
            // state.
            _busy.Release();
        }

        /// <summary>
        /// Two-device variant. Values 0–7 of each list belong to device 0 at time1, and values 8–15
        /// belong to device 1 at time2. The window is centred on averageTime.
        /// </summary>
        public async void UpdateAsync(double time1, double time2, double averageTime, List<double> dataValues, List<double> pwmValues)
        {
            if (!_busy.Wait(0)) return;

            // Each task writes to a distinct set of series: indices 0–7 or 8–15 of one model. No
            // two tasks add to the same point list.
            await Task.WhenAll(new List<Task>()
                { 
                 Task.Run(() =>
                { 
                    // If Take(8) yields fewer than 8 values, AddPoints skips that device's sample
                    // entirely.
                    AddPoints(PlotViewDataModel, time1, dataValues.Take(8).ToList(), 0);
                }),
                Task.Run(() =>
                { 
                    AddPoints(PlotViewDataModel, time2, dataValues.Skip(8).Take(8).ToList(), 1);
                }),
         
                Task.Run(() => 
                {
                    AddPoints(PlotViewPWMModel, time1, pwmValues.Take(8).ToList(), 0);
                }),
                 Task.Run(() => 
                {
                    AddPoints(PlotViewPWMModel, time2, pwmValues.Skip(8).Take(8).ToList(), 1);
                })
                });
            
            await Task.Run(() =>
            {
                double min = (averageTime / 1000) - 15;        // <- 15 is the step for shift
                double max = (averageTime / 1000) + 15;
                if (min < 0)
                {
                    min = 0;
                }
                if (max < xFactor)
                {
                    max = xFactor;
                }

                double yMaxData = PlotViewDataModel.Series.Where(t => t.IsVisible).Select(t => t as LineSeries).DefaultIfEmpty(new LineSeries()).Select(t => t.Points.Where(t3 => t3.X < max && t3.X > min).Select(t3 => t3.Y).DefaultIfEmpty(1).Max()).Max() + 2;
                double yMaxPWM = PlotViewPWMModel.Series.Where(t => t.IsVisible).Select(t => t as LineSeries).DefaultIfEmpty(new LineSeries()).Select(t => t.Points.Where(t3 => (t3.X < max) && (t3.X > min)).Select(t3 => t3.Y).DefaultIfEmpty(1).Max()).Max() + 1;

                XDataAxis.Zoom(min, max);
                XPWMAxis.Zoom(min, max);

                YPWMAxis.Zoom(-0.5, yMaxPWM);
                YDataAxis.Zoom(-0.5, yMaxData);

                PlotViewDataModel.InvalidatePlot(false);
                PlotViewPWMModel.InvalidatePlot(false);
            }).ConfigureAwait(false);

            _busy.Release();
        }

        /// <summary>
        /// Value i goes to the Channel series whose tag Index is i. A value with no such series is
        /// dropped. X is the time in seconds.
        /// </summary>
        private static void AddPoints(PlotModel dataPlotModel, PlotModel pwmPlotModel, double time, List<double> dataValues, List<double> pwmValues)
        {
            for (int i = 0; i < dataValues.Count; i++)
            {
                var ser = dataPlotModel.Series.FirstOrDefault(t => (t.Tag as DataSeriesDefinition).Index == i && (t.Tag as DataSeriesDefinition).Type == SeriesType.Channel) as LineSeries;
                if (ser != null)
                {
                    ser.Points.Add(new DataPoint(time / 1000, dataValues[i]));
                    // Each live series is capped at 500 points; the 501st point pushes out the
                    // oldest one.
                    while (ser.Points.Count > 500)
                    {
                        ser.Points.RemoveAt(0);
                    }
                }
            }

            for (int i = 0; i < pwmValues.Count; i++)
            {
                var ser = pwmPlotModel.Series.FirstOrDefault(t => (t.Tag as DataSeriesDefinition).Index == i && (t.Tag as DataSeriesDefinition).Type == SeriesType.Channel) as LineSeries;
                if (ser != null)
                {
                    ser.Points.Add(new DataPoint(time / 1000, pwmValues[i]));
                    while (ser.Points.Count > 500)
                    {
                        ser.Points.RemoveAt(0);
                    }
                }
            }
        }

        /// <summary>
        /// deviceIndex offsets the series index by 8 per device. For example, value 3 of device 1
        /// goes to the series with Index 11.
        /// </summary>
        private static void AddPoints(PlotModel dataPlotModel,double time, List<double> dataValues, int deviceIndex)
        {
            // A device sample with fewer than 8 values is skipped as a whole. Values beyond the
            // eighth are ignored.
            if (dataValues.Count < 8)
            {
                return;
            }

            
            for (int i = 0; i < 8; i++)
            {
                int curIndex = i + 8 * deviceIndex;
                var ser = dataPlotModel.Series.FirstOrDefault(t => (t.Tag as DataSeriesDefinition).Index == curIndex && (t.Tag as DataSeriesDefinition).Type == SeriesType.Channel) as LineSeries;
                if (ser != null)
                {
                    ser.Points.Add(new DataPoint(time / 1000, dataValues[i]));
                    while (ser.Points.Count > 500)
                    {
                        ser.Points.RemoveAt(0);
                    }
                }
            }
        }
        
        /// <summary>
        /// Rebuilds both models and both toggle lists for the parent's current transmission, then
        /// resets the axes to the start of the run. It does not take the semaphore.
        /// </summary>
        public async Task ResetState()
        {
            PlotViewDataModel.Series.Clear();
            PlotViewPWMModel.Series.Clear();

            List<Task> tasks = new List<Task>();

            DataSeriesView.Clear();
            PWMSeriesView.Clear();
            PlotViewDataModel.Series.Clear();
            PlotViewPWMModel.Series.Clear();

            // Without a transmission or master data, both models stay without series, and the axes
            // fall back to the default 30-second window.
            if (_parent.CurrentTransmission != null && _parent.MasterDataResults != null)
            {
                tasks.Add(Task.Run(() =>
                {
                    foreach (var t in _parent.CurrentTransmission.Pressures)
                    {
                        // The handler is attached after the initializer, so these starting values
                        // do not reach any series. ProcessSeries creates every series hidden.
                        LiveSeriesViewModel ch = new LiveSeriesViewModel
                        {
                            DisplayName = t.DisplayName,
                            Index = t.Index,
                            IsVisible = t.Index == 0,
                            Color = Util.ConvertColorFromString(t.PreferredColor, OxyChartsHelper.ColorByDefault(t.Index))
                        };
                        ch.PropertyChanged += Item_PropertyChanged;
                        DataSeriesView.Add(ch);
                    }
                    foreach (var t in _parent.CurrentTransmission.Solenoids)
                    {
                        LiveSeriesViewModel ch = new LiveSeriesViewModel
                        {
                            DisplayName = t.DisplayName,
                            Index = t.Index,
                            IsVisible = false,
                            IsPWM = true,
                            Color = Util.ConvertColorFromString(t.PreferredColor, OxyChartsHelper.ColorByDefault(t.Index))
                        };
                        ch.PropertyChanged += Item_PropertyChanged;
                        PWMSeriesView.Add(ch);
                    }
                }));

                tasks.Add(Task.Run(() =>
                {
                    // The dashed master curves come from stored results averaged in groups of 20.
                    // The second call then adds a solid Channel series per pressure, with no
                    // points, for live samples to fill.
                    ProcessSeries(new List<IMeasuredObject>(_parent.CurrentTransmission.Pressures.Cast<IMeasuredObject>()),
                        _parent.MasterDataResults,
                        PlotViewDataModel,
                        SeriesType.ChannelM1, 20, true);
                    ProcessSeries(new List<IMeasuredObject>(_parent.CurrentTransmission.Pressures.Cast<IMeasuredObject>()),
                        new List<IMeasureResult>(),
                        PlotViewDataModel,
                        SeriesType.Channel, 20, true);

                    // Colours for indices 0–15: a pressure's preferred colour where one with that
                    // index exists, otherwise the index's default colour.
                    Dictionary<int, Color> dataColors = new Dictionary<int, Color>();
                    for (int i = 0; i < 16; i++)
                    {
                        var t = _parent.CurrentTransmission.Pressures.FirstOrDefault(t1 => t1.Index == i);

                        dataColors.Add(i, t != null
                            ? Util.ConvertColorFromString(t.PreferredColor, OxyChartsHelper.ColorByDefault(i))
                            : OxyChartsHelper.ColorByDefault(i));
                    }
                    SetColorsToSeries(PlotViewDataModel, dataColors);
                }));

                tasks.Add(Task.Run(() =>
                {
                    // The PWM master curves use MasterPWMResults, averaged in groups of 10
                    // samples.
                    ProcessSeries(new List<IMeasuredObject>(_parent.CurrentTransmission.Solenoids.Cast<IMeasuredObject>()),
                        _parent.MasterPWMResults,
                        PlotViewPWMModel,
                        SeriesType.ChannelM1, 10,  true);
                    ProcessSeries(new List<IMeasuredObject>(_parent.CurrentTransmission.Solenoids.Cast<IMeasuredObject>()),
                        new List<IMeasureResult>(),
                        PlotViewPWMModel,
                        SeriesType.Channel, 10,  true);

                    Dictionary<int, Color> pwmColors = new Dictionary<int, Color>();
                    for (int i = 0; i < 16; i++)
                    {
                        var t = _parent.CurrentTransmission.Solenoids.FirstOrDefault(t1 => t1.Index == i);

                        pwmColors.Add(i, t != null
                            ? Util.ConvertColorFromString(t.PreferredColor, OxyChartsHelper.ColorByDefault(i))
                            : OxyChartsHelper.ColorByDefault(i));
                    }
                    SetColorsToSeries(PlotViewPWMModel, pwmColors);
                }));

                // The toggle lists and the two models are filled by separate tasks. Each task
                // writes only to its own list or model.
                await Task.WhenAll(tasks).ConfigureAwait(false);
                
                // Done after all tasks so the series that Item_PropertyChanged looks up already
                // exist.
                if (DataSeriesView.Any()) DataSeriesView.FirstOrDefault().IsVisible = true;
            }

            // Only master points exist at this stage, so the window fits the master curve, capped
            // at 30 s.
            xFactor = CalculateXFactor();

            double yMaxData = PlotViewDataModel.Series.Where(t => t.IsVisible).Select(t => t as LineSeries).DefaultIfEmpty(new LineSeries()).Select(t => t.Points.Where(t3 => (t3.X < xFactor) && (t3.X > 0)).Select(t3 => t3.Y).DefaultIfEmpty(1).Max()).Max() + 2;
            double yMaxPWM = PlotViewPWMModel.Series.Where(t => t.IsVisible).Select(t => t as LineSeries).DefaultIfEmpty(new LineSeries()).Select(t => t.Points.Where(t3 => (t3.X < xFactor) && (t3.X > 0)).Select(t3 => t3.Y).DefaultIfEmpty(1).Max()).Max() + 1;

            XDataAxis.Zoom(0, xFactor);
            XPWMAxis.Zoom(0, xFactor);
            YDataAxis.Zoom(-0.5, yMaxData);
            YPWMAxis.Zoom(-0.5, yMaxPWM);

            // Passing true because the series were replaced, not just changed.
            PlotViewDataModel.InvalidatePlot(true);
            PlotViewPWMModel.InvalidatePlot(true);
            // The lists were changed in place rather than through their setters, so the
            // notifications are raised here.
            OnPropertyChanged("DataSeriesView");
            OnPropertyChanged("PWMSeriesView");
        }

        /// <summary>
        /// Recolours both models from the user's colour settings, keyed by channel index;
        /// SetColorsToSeries falls back to red for missing indices.
        /// </summary>
        public async Task ApplyUserSettings()
        {
            var tasks = new List<Task>();

            tasks.Add(Task.Run(() =>
            {
                SetColorsToSeries(PlotViewDataModel, _parent.CurrentUserSettings.PressuresColorSettings);
                PlotViewDataModel.InvalidatePlot(true);
            }));

            tasks.Add(Task.Run(() => 
            {
                SetColorsToSeries(PlotViewPWMModel, _parent.CurrentUserSettings.SolenoidsColorSettings);
                PlotViewPWMModel.InvalidatePlot(true);
            }));

            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Finds the largest X across all series of both models, with a series that has no points
        /// counting as 0. If both maxima are 0, it returns 30. If either is over 30, it returns 30.
        /// Otherwise it returns the larger one; for example, 12.4 and 8 give 12.4.
        /// </summary>
        private double CalculateXFactor()
        {
            double maxDataTime = PlotViewDataModel.Series.Select(t => t as LineSeries).DefaultIfEmpty(new LineSeries()).Select(t => t.Points.Select(t3 => t3.X).DefaultIfEmpty(0).Max()).Max();
            double maxPWMTime = PlotViewPWMModel.Series.Select(t => t as LineSeries).DefaultIfEmpty(new LineSeries()).Select(t => t.Points.Select(t3 => t3.X).DefaultIfEmpty(0).Max()).Max();

            if ((maxDataTime == 0) && (maxPWMTime == 0))
            {
                return 30;
            }
            return ((maxDataTime > 30) || (maxPWMTime > 30)) ? 30 : (Math.Max(maxDataTime, maxPWMTime));
        }

        /// <summary>
        /// Copies a toggle's IsVisible and Color onto every LineSeries with the same Index, both
        /// the live and the master curve, in the model chosen by IsPWM.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = sender as LiveSeriesViewModel;
            if (item != null)
            {
                PlotModel viewModelPlot = item.IsPWM ? PlotViewPWMModel : PlotViewDataModel;

                // On the UI thread the change is applied at once. Otherwise it is queued on the
                // dispatcher, and the InvalidatePlot below does not wait for it.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    viewModelPlot.Series.OfType<LineSeries>().Where(t => (t.Tag as DataSeriesDefinition).Index == item.Index).ToList()
                        .ForEach(t2 => 
                        { 
                            t2.IsVisible = item.IsVisible; 
                            t2.Color = OxyChartsHelper.ColorToOxyColor(item.Color); 
                        });
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                        (Action)(() => viewModelPlot.Series.OfType<LineSeries>().Where(t => (t.Tag as DataSeriesDefinition).Index == item.Index)
                            .ToList()
                            .ForEach(t => 
                            { 
                                t.IsVisible = item.IsVisible; 
                                t.Color = OxyChartsHelper.ColorToOxyColor(item.Color); 
                            })
                        ));
                }
                viewModelPlot.InvalidatePlot(false);
            }
        }

        /// <summary>
        /// Averages consecutive groups of avg_count samples. Each average is placed at the time of
        /// the last sample in its group, converted from milliseconds to seconds. When grouping, the
        /// first raw sample is added as well so the curve starts at the beginning. For example, 45
        /// samples in groups of 20 give the raw first point, then averages at samples 19, 39 and
        /// 44, the last over 5 values. With avg_count 1, each sample is copied as is.
        /// </summary>
        private static void ProcessPlotPoints(ref LineSeries ser, List<HTControl.Common.Entities.DataPoint> source, int avg_count)
        {
            // A null or empty source adds no points.
            if (source is null || source.Count <1)
            {
                return;
            }

            int currentCount = 0;
            if (avg_count!=1)
            {
                ser.Points.Add(new DataPoint(Axis.ToDouble(source[0].Time / 1000), source[0].Value));
            }
           
            double sum = 0;
            for (int i = 0; i < source.Count; i++)
            {
                currentCount++;
                sum += source[i].Value;

                if (currentCount == avg_count)
                {
                    ser.Points.Add(new DataPoint(Axis.ToDouble(source[i].Time / 1000), sum / currentCount));
                    currentCount = 0;
                    sum = 0;
                }
            }
            // A leftover partial group is averaged over its own count, not avg_count.
            if (currentCount != 0)
            {
                ser.Points.Add(new DataPoint(Axis.ToDouble(source.Last().Time / 1000), sum / currentCount));
            }
        }

        /// <summary>
        /// Replaces every series of the given type with one series per measured object.
        /// points_limit is the averaging group size passed to ProcessPlotPoints, not a point cap.
        /// Objects without results are skipped for the master types but still get an empty Channel
        /// series, so live points have a target.
        /// </summary>
        private static void ProcessSeries(List<IMeasuredObject> MeasuredObjects, List<IMeasureResult> source, PlotModel PlotViewModel, SeriesType type, int points_limit, bool resetVisibility)
        {
            // Delete all DATA old series from the model
            var oldSeries = PlotViewModel.Series.ToList().Where(t => t.Tag is DataSeriesDefinition && (((DataSeriesDefinition)t.Tag).Type == type)).ToList();

            if (oldSeries is not null && oldSeries.Any())
            {
                foreach (var t in oldSeries)
                {
                    PlotViewModel.Series.Remove(t);
                }
            }
            // Put all DATA for existing transmission device to the model
            foreach (var mo in MeasuredObjects)
            {
                // Results are matched to objects by Index, and only the first match is used.
                var chMO = source.FirstOrDefault(t => t.Index == mo.Index);

                var Lineser = new LineSeries();
                if (chMO != null)
                {
                    ProcessPlotPoints(ref Lineser, chMO.Result, points_limit);
                }
                else if (type != SeriesType.Channel)
                {
                    continue;
                }

                switch (type)
                {
                    case SeriesType.Channel:
                        {
                            Lineser.Title = string.Format("{0}", mo.DisplayName);
                            Lineser.LineStyle = LineStyle.Solid;
                            break;
                        }
                    case SeriesType.ChannelM1:
                        {
                            Lineser.Title = string.Format("{0}: Master", mo.DisplayName);
                            Lineser.LineStyle = LineStyle.Dash;
                            break;
                        }
                    case SeriesType.ChannelM2:
                        {
                            Lineser.Title = string.Format("{0}: Master2", mo.DisplayName);
                            Lineser.LineStyle = LineStyle.DashDotDot;
                            break;
                        }
                }
                Lineser.InterpolationAlgorithm = null;
                Lineser.MinimumSegmentLength = Constants.MinSegmentLength;
                Lineser.LineJoin = Constants.LineJoin;
                
                // The index and type in this tag are how AddPoints, ClearAllCurrentSeries,
                // Item_PropertyChanged and SetColorsToSeries find the series.
                Lineser.Tag = new DataSeriesDefinition { 
                    Index = mo.Index, 
                    Type = type 
                };
                // Series start hidden; the toggle view-models decide what is shown.
                Lineser.IsVisible = false;
                
                PlotViewModel.Series.Add(Lineser);
            }
        }

        /// <summary>
        /// Gives every tagged series the colour stored under its Index, so live and master curves
        /// of one channel match. Indices missing from the dictionary get red.
        /// </summary>
        public static void SetColorsToSeries(PlotModel plotViewModel, IDictionary<int, Color> colors)
        {
            foreach (var item in plotViewModel.Series.ToList().Where(series => series.Tag is DataSeriesDefinition).Cast<LineSeries>())
            {
                if (item.Tag is DataSeriesDefinition defitem)
                {
                    Color color;
                    if (!colors.TryGetValue(defitem.Index, out color))
                        color = Colors.Red;

                    item.Color = Converters.ColorToOxyColor(color);
                }
            }
        }
    }
}
