/*
 * Cutoff method choices, all explicitly valued: None 0, Absolute 1, Relative 2.
 */
namespace CommonLib.HelperCode
{
    public enum ZoneConsolidationCuttofMethods
    {
        None = 0,
        Absolute = 1,
        Relative = 2,
    }
}
