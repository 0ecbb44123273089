/*
 * A tree node that tells its owner when it is selected: setting IsSelected to true raises
 * MeSelected, even if it was already true. Both properties notify bindings through
 * PropertyChanged.
 */
using System;

namespace HTControl.Controls.ViewModels.Common
{
    /// <summary>
    /// A tree node that raises MeSelected when it becomes selected.
    /// </summary>
    public class TreeViewItemBaseViewModel : ViewModelBase, ITreeViewItem
    {
        public event EventHandler MeSelected;

        private string _displayName;
        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                _displayName = value;
                OnPropertyChanged("DisplayName");
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
                // Raised after PropertyChanged, so bindings already hold the new state when
                // handlers run; clearing the selection raises nothing.
                if (value)
                {
                    MeSelected?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
