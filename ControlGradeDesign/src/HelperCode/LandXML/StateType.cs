/*
 * Lists the possible states of a LandXML element; None, the zero value, is the default.
 */
namespace ControlGradeDesign.HelperCode.LandXML
{
    public enum StateType
    {
        None = 0,
        Abandoned = 1,
        Destroyed = 2,
        Existing = 3,
        Proposed = 4
    }
}
