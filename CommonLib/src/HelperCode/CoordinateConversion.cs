/*
 * Exposes all of CoordsConvert's conversions under a second class name.
 */
namespace CommonLib.HelperCode {
    public class CoordinateConversion : CoordsConvert {
    }
}
