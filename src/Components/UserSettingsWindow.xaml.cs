/*
 * Settings window that lets a UserSettingsViewModel close it through a property change
 * notification.
 */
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
        /// With the parameterless constructor, DataContext stays unset and nothing can close the
        /// window this way.
        /// </summary>
        public UserSettingsWindow(object dataContext)
            :this()
        {
            // Any other data context type is bound without the close wiring.
            DataContext = dataContext;
            // OK and Cancel set CloseSignal; the window closes when it turns true.
            if (dataContext is UserSettingsViewModel vm)
                vm.PropertyChanged += (s, e) => { if (e.PropertyName == "CloseSignal" && vm.CloseSignal) Close(); };
        }

        
    }
}
