using HTControl.ViewModels;
using System;
using System.Windows;

namespace HTControl
{
    public partial class MainWindow : Window
    {
        private readonly AppViewModel _viewModel;

        /// <summary>
        /// The view model is made after InitializeComponent because its constructor subscribes to
        /// App.Current.MainWindow.Closing, which is this window only once it exists.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new AppViewModel();
            DataContext = _viewModel;
            Closed += MainWindow_Closed;
        }

        /// <summary>
        /// Disposing the view model closes the serial ports.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            _viewModel.Dispose();
        }
    }
}
