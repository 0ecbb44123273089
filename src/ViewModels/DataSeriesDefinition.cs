/*
 * Pairs a series index with its SeriesType as plain settable data.
 */
namespace HTControl.ViewModels
{
    /*********************** Data ***********************/
    public class DataSeriesDefinition
    {
        public int Index { get; set; }
        public SeriesType Type { get; set; }
    }
}
