/*
 * Window showing two live OxyPlot charts, pressures and currents, each inside an expander with a
 * nested settings expander. When an outer expander opens, its grid row takes a star share of the
 * space. When it closes, the row shrinks to its content, and the other expander is opened if it is
 * also closed, so at least one chart stays visible. The plot models come from a LiveGraphViewModel
 * passed in as the data context. ClearBindingController detaches those models from the views.
 */
using System.Windows;
using System.Windows.Controls;

namespace HTControl.Components
{
    using OxyPlot;

    using HTControl.ViewModels;

    partial class LiveGraphsWindow : Window
    {
        /// <summary>
        /// Only reachable through the public constructor, so the window is never built without a
        /// data context.
        /// </summary>
        private LiveGraphsWindow()
        {
            InitializeComponent();
        }

        public LiveGraphsWindow(object dataContext)
            : this()
        {
            // DataContext must be set before InitializePlotViewControllers, which reads it to find
            // the plot models.
            this.DataContext = dataContext;
            this.PressureExpander.Expanded += Expander_Expanded;
            this.PressureSettings.Expanded += PressureSettings_Expanded;
            this.PressureExpander.Collapsed += PressureExpander_Collapsed;
            this.PressureSettings.Collapsed += PressureSettings_Collapsed;
            this.CurrentsExpander.Expanded += CurrentsExpander_Expanded;
            this.CurrentsExpander.Collapsed += CurrentsExpander_Collapsed;
            this.CurrentsSettings.Expanded += CurrentsSettings_Expanded;
            this.CurrentsSettings.Collapsed += CurrentsSettings_Collapsed;
            // Runs after the handlers are attached, so if the currents expander was open, its
            // collapse handler resizes the row and opens the pressure expander.
            this.CurrentsExpander.IsExpanded = false;
            InitializePlotViewControllers();
        }

        private void CurrentsSettings_Collapsed(object sender, RoutedEventArgs e)
        {
            // Marking the routed event handled stops it bubbling to ancestor elements, so toggling
            // the settings panel does not reach handlers meant for the outer expander.
            e.Handled = true;
        }

        private void CurrentsExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            CurrentsRow.Height = new GridLength(1, GridUnitType.Auto);
            // Opening the pressure expander keeps at least one chart shown when both would
            // otherwise be collapsed.
            if (!PressureExpander.IsExpanded)
                PressureExpander.IsExpanded = true;
        }


        private void CurrentsSettings_Expanded(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }

        private void CurrentsExpander_Expanded(object sender, RoutedEventArgs e)
        {
            CurrentsRow.Height = new GridLength(1, GridUnitType.Star);
        }

        void PressureSettings_Collapsed(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }

        private void PressureExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            PressuresRow.Height = new GridLength(1, GridUnitType.Auto);
            // Mirrors the currents case: collapsing pressures forces currents open if it was
            // closed.
            if (!CurrentsExpander.IsExpanded)
                CurrentsExpander.IsExpanded = true;

        }

        void PressureSettings_Expanded(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }

        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            PressuresRow.Height = new GridLength(1, GridUnitType.Star);
        }



        private void InitializePlotViewControllers()
        {
            // Any other data context type, including null, leaves both plots without a controller
            // or model.
            var vm = this.DataContext as LiveGraphViewModel;
            if (vm != null)
            {
                this.PlotViewDataControl.Controller = new PlotController();
                // UnbindAll removes every mouse and keyboard binding, so these live plots cannot
                // be panned, zoomed or tracked by the user.
                this.PlotViewDataControl.Controller.UnbindAll();
                this.PlotViewDataControl.Model = vm.PlotViewDataModel;

                this.PlotViewPWMControl.Controller = new PlotController();
                this.PlotViewPWMControl.Controller.UnbindAll();
                this.PlotViewPWMControl.Model = vm.PlotViewPWMModel;
            }
        }

        public void ClearBindingController()
        {
            // An OxyPlot model can be attached to only one view at a time, so nulling these
            // releases the view models' plot models.
            this.PlotViewDataControl.Model = null;
            this.PlotViewPWMControl.Model = null;

        }
    }
}
