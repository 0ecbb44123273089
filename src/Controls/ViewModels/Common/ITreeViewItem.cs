namespace HTControl.Controls.ViewModels.Common
{
    /// <summary>
    /// One node of a tree view.
    /// </summary>
    public interface ITreeViewItem
    {
        string DisplayName { get; set; }
    }
}
