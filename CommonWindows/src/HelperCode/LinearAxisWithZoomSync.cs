/*
 * An OxyPlot linear axis whose Reset also clears any fixed Minimum and Maximum.
 */
using OxyPlot.Axes;

namespace CommonWindows.HelperCode;

public class LinearAxisWithZoomSync : LinearAxis
{
    public void ResetViewMinAndMax()
    {
        ViewMinimum = ViewMaximum = double.NaN;
    }

    public override void Reset()
    {
        Minimum = Maximum = double.NaN;
        base.Reset();
    }
}
