/*
 * Holds the bindable text, enabled and visible state and the command of one button. Each setter
 * stores the value and then raises PropertyChanged with the property's name, even when the value
 * is unchanged.
 */
using System.Windows.Input;

namespace HTControl.Controls.ViewModels.Common
{
    /// <summary>
    /// Text, state and command of one button of the work page.
    /// </summary>
    public class ButtonViewModel : ViewModelBase
    {
        private string _text;
        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                OnPropertyChanged("Text");
            }
        }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }

        private bool _isVisible;
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }

        /// <summary>
        /// Raises no PropertyChanged, so a button already bound does not see a later assignment.
        /// </summary>
        public ICommand Command { get; set; }
    }
}
