using System.Collections.Generic;

namespace HTControl.Common.Entities
{
    /// <summary>
    /// The samples of one channel, matched to its IMeasuredObject by Index.
    /// </summary>
    public interface IMeasureResult
    {
        int Index { get; set; }
        List<DataPoint> Result { get; set; }
    }
}
