/*
 * Holds the text and visibility of one message and raises a change notification on every set, so a
 * bound view can show or hide it; the continue command is assigned from outside.
 */
using System;
using HTControl.Controls.ViewModels.Common;

namespace HTControl.ViewModels
{
    public class GlobalMessageViewModel : ViewModelBase
    {
        private Boolean _isVisible;
        private String _messageText;

        public Boolean IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }

        public String MessageText
        {
            get { return _messageText; }
            set
            {
                _messageText = value;
                OnPropertyChanged("MessageText");
            }
        }

        public System.Windows.Input.ICommand ContinueButtonCommand { get; set; }


        /// <summary>
        /// The text is set before visibility, so the message is already filled in when it appears.
        /// </summary>
        public void Show(String message)
        {
            MessageText = message;
            IsVisible = true;
        }

        public void Hide()
        {
            IsVisible = false;
            MessageText = String.Empty;
        }
    }
}
