/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace HTControl.Components
{
    public partial class GraphPage : UserControl
    {
        
        public GraphPage()
        {
            InitializeComponent();
        }

    }
}
