/*
 * Selects meters or feet as the linear unit for surface values.
 */
namespace ControlGradeDesign.Actions.Surfaces
{
    public enum Units
    {
        Meters = 0,
        Feet = 1
    }
}
