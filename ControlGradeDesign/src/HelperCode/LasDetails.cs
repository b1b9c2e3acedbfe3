using DotSpatial.Projections;
using System;
using System.Collections.Generic;

namespace ControlGradeDesign.HelperCode
{
    public class LasDetails
    {
        public System.Windows.Rect Extent { get; set; }

        public ProjectionInfo ProjInfo { get; set; }

        public bool IsLatLong { get; set; }

        /// <summary>
        /// Corresponding to a point record format of 0,1,2,3,6,7,8,9 in order => { 0,1,2,3,6,7,8,9 }
        /// </summary>
        public UInt32[] PointReturns { get; set; }

        public List<UInt64[]> AvailableClassifications { get; set; }

        /// <summary>
        /// An array of Ground, Water ids left over after removal of ids in the availableClassifications.
        /// </summary>
        public UInt32[] ApprovedClassifications { get; set; }
    }
}
