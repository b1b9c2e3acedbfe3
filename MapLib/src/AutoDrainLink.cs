namespace MapLib
{
    /// <summary>
    /// Marks a drain as one laid out by the automatic drain designer; a drain without it was
    /// drawn by hand.
    /// </summary>
    public class AutoDrainLink
    {
    }
}
