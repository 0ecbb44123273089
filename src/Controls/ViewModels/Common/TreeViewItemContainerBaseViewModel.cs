using System.Collections.Generic;

namespace HTControl.Controls.ViewModels.Common
{
    /// <summary>
    /// A tree node holding child nodes.
    /// </summary>
    public class TreeViewItemContainerBaseViewModel : TreeViewItemBaseViewModel
    {
        private readonly List<ITreeViewItem> _childs = new List<ITreeViewItem>();
        public List<ITreeViewItem> Childs { get { return _childs; } }
    }
}
