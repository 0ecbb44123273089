/*
 * Backs a settings dialog whose tree of chart color settings is edited through commands. The
 * constructor builds one root node holding a pressures branch and a solenoids branch, each filled
 * from a color dictionary of the given UserSettings. It hooks their Modified events so that any
 * later item color change sets IsModified. Apply and Ok rebuild a fresh UserSettings from the
 * edited colors into NewUserSettings, and Ok and Cancel set CloseSignal.
 */
using HTControl.Common;
using HTControl.Controls.ViewModels.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;

namespace HTControl.ViewModels
{
    public class UserSettingsViewModel : ViewModelBase
    {
        AppViewModel _parent;

        /// <summary>
        /// Set to true by Ok and Cancel; nothing here sets it back to false.
        /// </summary>
        private bool _closeSignal;
        public bool CloseSignal
        {
            get
            {
                return _closeSignal;
            }
            set
            {
                _closeSignal = value;
                OnPropertyChanged("CloseSignal");
            }
        }

        /// <summary>
        /// Turned on by any item color change and turned off only by Apply.
        /// </summary>
        private bool _isModified;
        public bool IsModified
        {
            get
            {
                return _isModified;
            }
            set
            {
                _isModified = value;
                OnPropertyChanged("IsModified");
            }
        }

        private ICollection<IUserSetting> _mainsettings;
        public ICollection<IUserSetting> MainSettings
        {
            get
            {
                return _mainsettings;
            }
            set
            {
                _mainsettings = value;
                OnPropertyChanged("MainSettings");
            }
        }

        /// <summary>
        /// Stays null until Apply or Ok runs; Cancel leaves the last applied value in place.
        /// </summary>
        private UserSettings _newUserSettings;
        public UserSettings NewUserSettings
        {
            get
            {
                return _newUserSettings;
            }
        }

        public UserSettingsViewModel(AppViewModel parent, UserSettings userSettings)
        {
            _parent = parent;

            List<IUserSetting> settingsList = new List<IUserSetting>();

            BaseSettingViewModel colorSettings = new BaseSettingViewModel(null);
            colorSettings.DisplayString = "Color Settings";
            _solenoidsColorSettings = new ChartColorsSettingViewModel(colorSettings, userSettings.SolenoidsColorSettings);
            _solenoidsColorSettings.DisplayString = "Solenoids Color Settings";
            _pressureColorSettings = new ChartColorsSettingViewModel(colorSettings, userSettings.PressuresColorSettings);
            _pressureColorSettings.DisplayString = "Pressures Color Settings";
            // Pressures are added before solenoids, so they come first under the root even though
            // solenoids are created first.
            colorSettings.Settings.Add(_pressureColorSettings);
            colorSettings.Settings.Add(_solenoidsColorSettings);
            // The root has no owner, so expanding it stops the upward IsExpanded walk there.
            colorSettings.IsExpanded = true;
            settingsList.Add(colorSettings);

            // The list is wrapped read-only, so entries cannot be added or removed through
            // MainSettings, though its setter can replace the whole collection.
            _mainsettings = new ReadOnlyCollection<IUserSetting>(settingsList);

            // Subscribing only after the item view models are built means the initial colors do
            // not mark the dialog as modified.
            _solenoidsColorSettings.Modified += _settings_Modified;
            _pressureColorSettings.Modified += _settings_Modified;
        }

        private void _settings_Modified(object sender, EventArgs e)
        {
            IsModified = true;
        }

        /// <summary>
        /// Builds a new UserSettings and writes each edited color into the matching dictionary
        /// under the item's Index. For example, an item with Index 2 lands at key 2 and replaces
        /// any entry already there. A branch that is null, or has a null item list, is skipped.
        /// </summary>
        private UserSettings GetUserSettings()
        {
            UserSettings result = new UserSettings();

            if (_pressureColorSettings != null && _pressureColorSettings.ItemsColors != null)
            {
                foreach (var item in _pressureColorSettings.ItemsColors)
                {
                    result.PressuresColorSettings[item.Index] = item.SelectedColor;
                }
            }

            if (_solenoidsColorSettings != null && _solenoidsColorSettings.ItemsColors != null)
            {
                foreach (var item in _solenoidsColorSettings.ItemsColors)
                {
                    result.SolenoidsColorSettings[item.Index] = item.SelectedColor;
                }
            }

            return result;
        }

        private ChartColorsSettingViewModel _solenoidsColorSettings;
        private ChartColorsSettingViewModel _pressureColorSettings;

        public ICommand ApplyCommand
        {
            get
            {
                // Each read creates a new RelayCommand. Apply stores the settings and clears
                // IsModified without closing.
                return new RelayCommand(arg =>
                {
                    _newUserSettings = GetUserSettings();
                    IsModified = false;
                });
            }
        }

        public ICommand OkCommand
        {
            get
            {
                // Ok stores the settings and closes, but leaves IsModified as it was.
                return new RelayCommand(arg =>
                {
                    _newUserSettings = GetUserSettings();
                    CloseSignal = true;
                });
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                // Cancel closes without touching NewUserSettings.
                return new RelayCommand(arg =>
                {
                    CloseSignal = true;
                });
            }
        }
    }

    /// <summary>
    /// Tree node for the settings view. It holds child settings, expansion and selection state, and
    /// a display string, plus a Modified event that subclasses raise through OnModified.
    /// </summary>
    public class BaseSettingViewModel : ViewModelBase, IUserSetting
    {
        protected List<IUserSetting> _settings;

        protected IUserSetting _owner;

        protected bool _isExpanded;

        protected bool _isSelected;

        /// <summary>
        /// Used by subclasses that set _owner themselves. _settings is left null, so Settings
        /// returns null for such nodes.
        /// </summary>
        protected BaseSettingViewModel() { }

        public BaseSettingViewModel(IUserSetting owner)
        {
            _owner = owner;
            _settings = new List<IUserSetting>();
        }

        public IList<IUserSetting> Settings
        {
            get
            {
                return _settings;
            }
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            // Setting true, even when it is already true, also sets IsExpanded on the owner, and
            // this repeats up the chain until a node with no owner. Collapsing does not touch the
            // owner.
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    this.OnPropertyChanged("IsExpanded");
                }

                // Expand all the way up to the root.
                if (_isExpanded && _owner != null)
                    _owner.IsExpanded = true;
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Notifies only on an actual change.
                if (value != _isSelected)
                {
                    _isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }

        public IUserSetting Owner
        {
            get
            {
                return _owner;
            }
        }

        public string DisplayString { get; set; }

        #region Modified

        public event EventHandler Modified;
        protected virtual void OnModified(EventArgs e)
        {
            // Copying the delegate into a local before the null check keeps the call from reaching
            // a handler list that was emptied in between.
            var handler = Modified;
            if (handler != null)
                handler(this, e);
        }
        #endregion
    }

    /// <summary>
    /// Settings branch that lists one color item per dictionary entry and raises Modified whenever
    /// any item reports a property change.
    /// </summary>
    public class ChartColorsSettingViewModel : BaseSettingViewModel
    {
        private List<ItemColorSettingViewModel> _itemsColors;

        public List<ItemColorSettingViewModel> ItemsColors
        {
            get
            {
                return _itemsColors;
            }
            set
            {
                _itemsColors = value;
                OnPropertyChanged("ItemsColors");
            }
        }

        /// <summary>
        /// Built through the protected base constructor, so only ItemsColors holds this node's
        /// children.
        /// </summary>
        public ChartColorsSettingViewModel(IUserSetting owner, IDictionary<int, Color> colorSettings)
        {
            _owner = owner;

            List<ItemColorSettingViewModel> itemSettings = new List<ItemColorSettingViewModel>();

            foreach (var item in colorSettings)
            {
                ItemColorSettingViewModel tmpModel = new ItemColorSettingViewModel(item.Key, item.Value);
                // Keys are shown one-based: key 0 becomes Chart 1.
                tmpModel.ItemName = $"Chart {item.Key+1}";
                // ItemName is set before subscribing and is a plain auto-property, so only later
                // SelectedColor changes reach the handler.
                tmpModel.PropertyChanged += ItemColor_PropertyChanged;
                itemSettings.Add(tmpModel);
            }

            _itemsColors = itemSettings;
        }

        private void ItemColor_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property name triggers Modified; the event args are not inspected.
            OnModified(EventArgs.Empty);
        }
    }

    /// <summary>
    /// One chart's color entry. Index is the dictionary key it was built from, and GetUserSettings
    /// writes the color back under that key.
    /// </summary>
    public class ItemColorSettingViewModel : ViewModelBase
    {
        public string ItemName { get; set; }

        public int Index { get; set; }

        private Color _selectedColor;
        public Color SelectedColor
        {
            get
            {
                return _selectedColor;
            }
            set
            {
                // Raises a notification on every assignment, even with the same color, which still
                // marks the dialog as modified.
                _selectedColor = value;
                OnPropertyChanged("SelectedColor");
            }
        }

        public ItemColorSettingViewModel(int index, Color color)
        {
            _selectedColor = color;
            Index = index;
        }

        /// <summary>
        /// Only an OK result updates SelectedColor, which is rebuilt from the dialog color's A, R,
        /// G and B components.
        /// </summary>
        private void OpenColorDialog(object param)
        {
            using System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog();

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                SelectedColor = Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
        }
        
        public ICommand OpenColorDialogCommand
        {
            get
            {
                return new RelayCommand(new Action<object>(OpenColorDialog));
            }
        }
    }
}
