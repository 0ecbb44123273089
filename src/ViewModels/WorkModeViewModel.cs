/*
 * Offers the work modes a user can pick from. The constructor lists five modes in a fixed order:
 * Manual, Auto, Auto2, DataCollect and SolenoidTest. Each entry holds a back-reference to this
 * view model. The commands are read through to the owning AppViewModel, so every list entry
 * forwards to the same parent property.
 */
using HTControl.Common;
using HTControl.Controls.ViewModels.Common;
using HTControl.SerialPort;
using System.Collections.Generic;
using System.Windows.Input;

namespace HTControl.ViewModels
{
    public class WorkModeViewModel : ViewModelBase
    {
        AppViewModel _parent;

        private WorkMode _selectedMode;
        public WorkMode SelectedMode
        {
            get
            {
                return _selectedMode;
            }
            set
            {
                _selectedMode = value;
                OnPropertyChanged("SelectedMode");
            }
        }

        private List<WorkModeObject> _listOfModes;
        public List<WorkModeObject> ListOfModes
        {
            get
            {
                return _listOfModes;
            }
            set
            {
                _listOfModes = value;
                OnPropertyChanged("ListOfModes");
            }
        }
        
        public WorkModeViewModel(AppViewModel parent)
        {
            _parent = parent;

            _listOfModes = new List<WorkModeObject>();

            _listOfModes.Add(new WorkModeObject { WorkMode = WorkMode.Manual, _parent = this });
            _listOfModes.Add(new WorkModeObject { WorkMode = WorkMode.Auto, _parent = this });
            _listOfModes.Add(new WorkModeObject { WorkMode = WorkMode.Auto2, _parent = this });
            _listOfModes.Add(new WorkModeObject { WorkMode = WorkMode.DataCollect, _parent = this });
            _listOfModes.Add(new WorkModeObject { WorkMode = WorkMode.SolenoidTest, _parent = this });
        }

        /// <summary>
        /// Read from the parent on each access rather than cached, so it follows whatever the
        /// AppViewModel returns at that moment.
        /// </summary>
        public ICommand CancelModeSelection
        {
            get
            {
                return _parent.CancelModeSelection;
            }
        }

        public ICommand ModeSelectionCommand
        {
            get
            {
                return _parent.ModeSelectionCommand;
            }
        }
    }

    public class WorkModeObject
    {
        /// <summary>
        /// Public field set by the object initializer; if it is left null, reading
        /// ModeSelectionCommand throws NullReferenceException.
        /// </summary>
        public WorkModeViewModel _parent;

        public WorkMode WorkMode { get; set; }
        public string WorkModeName
        {
            get
            {
               // The name comes from GetModeNameByModeType on the current WorkMode, so it tracks
               // WorkMode, but this class raises no change notification.
               return WorkMode.GetModeNameByModeType();
            }
        }

        public ICommand ModeSelectionCommand
        {
            get
            {
                return _parent.ModeSelectionCommand;
            }
        }
    }
}
