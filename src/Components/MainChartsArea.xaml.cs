/*
 * Code-behind for the main chart area; it gives the plot view a controller whose mouse-button
 * bindings are replaced.
 */
using System.Windows;
using System.Windows.Controls;
using HTControl.ViewModels;
using OxyPlot;

namespace HTControl.Components
{
    public partial class MainChartsArea : UserControl
    {
        public MainChartsArea()
        {
            InitializeComponent();
            InitializePlotViewController();
        }


        private void InitializePlotViewController()
        {
            PlotController customPlotController = new PlotController();
            // Only the left and right mouse-down bindings are removed, so the controller's other
            // default bindings, such as wheel zoom, remain.
            customPlotController.UnbindMouseDown(OxyMouseButton.Right);
            customPlotController.UnbindMouseDown(OxyMouseButton.Left);

            // After rebinding, dragging with the left button pans and pressing the right button
            // shows the tracker.
            customPlotController.BindMouseDown(OxyMouseButton.Left, PlotCommands.PanAt);
            customPlotController.BindMouseDown(OxyMouseButton.Right, PlotCommands.Track);


            this.PlotViewControl.Controller = customPlotController;
        }
        





    }
}
