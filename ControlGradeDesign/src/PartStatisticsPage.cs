using System.Windows;

namespace ControlGradeDesign
{
    /// <summary>
    /// Data of one statistics page of a printed map: the part's title and statistics text, laid
    /// out on a page of the given size and margins.
    /// </summary>
    public class PartStatisticsPage
    {
        public string Title { get; set; }
        public string Statistics { get; set; }
        public Thickness Margin { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
    }
}
