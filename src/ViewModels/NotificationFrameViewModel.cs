/*
 * Holds the visibility, header text and message text of a notification frame. Each setter calls
 * OnPropertyChanged with its property name. The constructor keeps the owning AppViewModel in
 * _parent.
 */
using System.IO.Ports;
using HTControl.Controls.ViewModels.Common;

namespace HTControl.ViewModels
{
    public class NotificationFrameViewModel : ViewModelBase
    {
        AppViewModel _parent;
        private bool _isVisible;
        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            // Notifies on every assignment, even when the value is unchanged.
            set
            {
                _isVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }

        private string _headerString;
        public string HeaderString
        {
            get
            {
                return _headerString;
            }
            set
            {
                _headerString = value;
                OnPropertyChanged("HeaderString");
            }
        }
        private string _message;
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        public NotificationFrameViewModel(AppViewModel parent)
        {
            _parent = parent;
        }
    }
}
