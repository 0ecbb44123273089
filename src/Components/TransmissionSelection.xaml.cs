using System.Windows;

namespace HTControl.Components
{
    public partial class TransmissionSelection : Window
    {
        /// <summary>
        /// AppViewModel sets the GearBoxSelectionViewModel as DataContext, shows the window and
        /// closes it from the accept and cancel commands; this class holds no logic of its own.
        /// </summary>
        public TransmissionSelection()
        {
            InitializeComponent();
        }
    }
}
