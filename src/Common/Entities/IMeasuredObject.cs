namespace HTControl.Common.Entities
{
    /// <summary>
    /// A channel of the bench (a pressure sensor or a solenoid), identified by its Index 0–15.
    /// </summary>
    public interface IMeasuredObject
    {
        int Index { get; set; }
        string DisplayName { get; set; }
    }
}
