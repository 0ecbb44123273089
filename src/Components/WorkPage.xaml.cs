/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using HTControl.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace HTControl.Components
{
    public partial class WorkPage : UserControl
    {
        public WorkPage()
        {
            InitializeComponent();
            
        }
    }
}
