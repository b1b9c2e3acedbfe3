/*
 * Defines an AB guidance line by its A and B points, with a heading, east and north shift
 * components, and a tram line attribute.
 */
using CommonLib.HelperCode;

namespace JdEicHelpers
{
    public interface IAbLine
    {
        XYZPoint APoint { get; set; }
        XYZPoint BPoint { get; set; }
        double Heading { get; set; }
        double EastShiftComponent { get; set; }
        double NorthShiftComponent { get; set; }
        TramLineAttribute TramLineAttribute { get; set; }
    }
}
