using HTControl.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace HTControl.Components
{
    partial class UserSettingsWindow : Window
    {
        public UserSettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Used when the caller supplies the view model; the parameterless constructor leaves
        /// DataContext inherited.
        /// </summary>
        public UserSettingsWindow(object dataContext)
            :this()
        {
            DataContext = dataContext;
        }

        
    }
}
