using System;

namespace MapLib
{
    /// <summary>
    /// Slope constraints a region is designed with; kept in the region's saved form.
    /// </summary>
    [Serializable]
    public class ConstrainedSlopeVariables
    {
    }
}
