namespace HTControl.Controls.ViewModels.Common
{
    /// <summary>
    /// Marks a view model that the main window shows as its current page.
    /// </summary>
    public interface IPageViewModel
    {
    }
}
