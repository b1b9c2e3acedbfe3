/*
 * Defines the surface layer types and a read-only table of English display names for them. The
 * names are plain strings and are not passed through translation. Wrapping the dictionary in
 * ReadOnlyDictionary keeps the table from being changed after start-up. The table covers six of
 * the eight enum values, so a lookup of Empty or WaterSim must use TryGetValue or ContainsKey,
 * because the indexer throws KeyNotFoundException for a missing key.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using NGettext.Wpf;

namespace MapLib
{
    public static class TCI
    {
        /// <summary>
        /// Entries exist for Elevation, Design, CutAndFill, ElevationAsApplied, CutAndFillAsApplied
        /// and PathCount only.
        /// </summary>
        public static readonly ReadOnlyDictionary<SurfaceLayerTypesV2, string> LayerNames =
            new ReadOnlyDictionary<SurfaceLayerTypesV2, string>(new Dictionary<SurfaceLayerTypesV2, string>
                                                                {
                                                                    {
                                                                        SurfaceLayerTypesV2.Elevation,
                                                                        "Elevation Surface"
                                                                    },
                                                                    {SurfaceLayerTypesV2.Design, "Design Surface"},
                                                                    {
                                                                        SurfaceLayerTypesV2.CutAndFill,
                                                                        "Cut/Fill Surface"
                                                                    },
                                                                    {
                                                                        SurfaceLayerTypesV2.ElevationAsApplied,
                                                                        "Elevation As Applied Surface"
                                                                    },
                                                                    {
                                                                        SurfaceLayerTypesV2.CutAndFillAsApplied,
                                                                        "Cut/Fill As Applied Surface"
                                                                    },
                                                                    {
                                                                        SurfaceLayerTypesV2.PathCount,
                                                                        "Number of passes"
                                                                    }
                                                                });

        /// <summary>
        /// Each member has an explicit number, so reordering the members does not change their
        /// values. Empty is 0, the value an unassigned field of this type holds.
        /// </summary>
        public enum SurfaceLayerTypesV2
        {
            Empty = 0,
            Elevation = 1,
            Design = 2,
            CutAndFill = 3,
            ElevationAsApplied = 4,
            CutAndFillAsApplied = 5,
            WaterSim = 6,
            PathCount = 7,
        }
    }
}
