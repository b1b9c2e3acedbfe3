namespace ControlGradeDesign
{
    /// <summary>
    /// Filtering statistics of a point import, sent with SET_ANALYSIS_RESULTS; empty when no
    /// filtering was analysed.
    /// </summary>
    public class AnalysisData
    {
    }
}
