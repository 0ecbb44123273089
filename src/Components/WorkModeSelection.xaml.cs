/*
 * Code-behind for a window that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace HTControl.Components
{
    partial class WorkModeSelection : Window
    {
        public WorkModeSelection()
        {
            InitializeComponent();
        }
    }
}
