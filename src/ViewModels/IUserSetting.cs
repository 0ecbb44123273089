using System.Collections.Generic;

namespace HTControl.ViewModels
{
    /// <summary>
    /// Represent user settings viewmodel step
    /// </summary>
    public interface IUserSetting
    {
        /// <summary>
        /// Child settings, forming a tree whose parent link is Owner.
        /// </summary>
        IList<IUserSetting> Settings { get; }

        bool IsSelected { get; set; }

        bool IsExpanded { get; set; }

        /// <summary>
        /// The parent setting in the tree.
        /// </summary>
        IUserSetting Owner { get; }
    }
}
