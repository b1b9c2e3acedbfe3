using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;

namespace MapLib
{
    /// <summary>
    /// An alternative to the ZoneConsolidator class which will consolidate an input zone-based raster grid using a single-pass method in which all the zone areas are stored in memory (which requires a relatively large amount of RAM especially if there are many small unconsolidated zones - this class is recommended for small rasters or for when consolidation speed is favored over memory consumption)
    /// </summary>
    public class ZoneConsolidatorOneShot
    {
        #region events

        /// <summary>
        /// Occurs when the status is updated during the consolidateImmediate() call (indicates the percentage of completion and an accompanying status message)
        /// </summary>
        public event StatusEventHandler StatusEvent;

        public delegate void StatusEventHandler(object sender, KeyValuePair<int, string> status);

        #endregion //end of events

        #region private fields

        /// <summary>
        /// The method used to determine the cutoff point for small zone consolidation
        /// </summary>
        private ZoneConsolidationCuttofMethods _consolidationCutoffMethod;

        /// <summary>
        /// minimum Area used for cutoff method consolidation, default is 1 hectare (100m * 100m)
        /// </summary>
        private double _minimumArea = 10000;

        /// <summary>
        /// minimum percent of the total raster area used for cutoff method consolidation, default is 1 percent
        /// </summary>
        private double _minimumPercent = 1;

        /// <summary>
        /// The total areal coverage of the raster in square units (based on the CellArea field in the input raster store)
        /// </summary>
        private double _totalArea = double.NaN;

        /// <summary>
        /// Stores the number of ClumpData objects prior to area cutoff (used for status reporting) 
        /// </summary>
        private int _originalClumpMembersCount;

        #endregion

        /// <summary>
        /// Initializes a new instance of the ZoneConsolidatorOneShot class.
        /// </summary>
        /// <param name="rasterStore">The raster store associated with the scanned raster data whose zones are to be consolidated.</param>
        /// <param name="consolidationCutoffMethod">The method used to determine the cutoff point for small zone consolidation.</param>
        /// <param name="minimumZoneSize">size (in map units or percent depending on the cutoff method) determining the zone cutoff size</param>
        public ZoneConsolidatorOneShot(RasterStoreFast rasterStore, ZoneConsolidationCuttofMethods consolidationCutoffMethod, double minimumZoneSize)
        {
            // The constructor scans the grid once and keeps every zone's segments, cell ids and
            // value in memory; all later steps mutate these collections in place.
            OriginalRasterStore = rasterStore;
            OriginalRasterStoreGrid = rasterStore.GetGrid();
            ConsolidationCutoffMethod = consolidationCutoffMethod;
            // One value feeds both thresholds; which one applies is decided later by
            // ConsolidationCutoffMethod, so the unused field simply holds the same number.
            _minimumArea = minimumZoneSize;
            _minimumPercent = minimumZoneSize;

            uint[,] zoneIdArr;
            OriginalClumpMembers = ZoneClump.FindZonesByScanMethod(OriginalRasterStoreGrid, out zoneIdArr);
            OriginalClumpIdArray = zoneIdArr;
            OriginalClumpValues = ZoneClump.GetClumpValues(OriginalRasterStoreGrid, OriginalClumpMembers);

            //don't consolidate null blobs on the border
            var removeZoneKeys = new List<uint>();
            // Keys are collected first and removed in a second loop because removing from a
            // Dictionary while enumerating it throws.
            var enumerator = (System.Collections.IDictionaryEnumerator) OriginalClumpValues.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if (isNull((double) enumerator.Value))
                {
                    removeZoneKeys.Add((uint) enumerator.Key);
                }
            }
            for (var i = 0; i < removeZoneKeys.Count; i++)
            {
                var thisZoneId = removeZoneKeys[i];
                // Only null zones touching the grid edge are dropped from the working set, so they
                // are never merged or used as receivers; enclosed null zones stay and are handled
                // during consolidation.
                if (ZoneClump.ClumpIsOnBorder(OriginalClumpMembers[thisZoneId], OriginalRasterStore.ColumnCount, OriginalRasterStore.RowCount)) //if it is a null zone, we have to determine if it is on the edge of the grid. we don't want to merge these with other null zones
                {
                    OriginalClumpValues.Remove(removeZoneKeys[i]);
                    OriginalClumpMembers.Remove(removeZoneKeys[i]);
                }
            }
        }

        #region properties

        /// <summary>
        /// The raster store associated with the scanned raster data whose zones are to be consolidated.
        /// </summary>
        public RasterStoreFast OriginalRasterStore { get; set; }

        public double[,] OriginalRasterStoreGrid { get; set; }

        /// <summary>
        /// The new RasterStore who's zone areas are consolidated except for null-value zones which are not consolidated
        /// Note* there is not guarantee that all zones smaller than the specified cutoff value will be consolidated
        ///       which can be the case if there are relatively many null blobs surrounded by data - this can be remedied 
        ///       by either running consolidateImmediate again or decreasing the consolidation threshold  in the constructor
        /// </summary>
        public RasterStoreFast ConsolidatedRasterStore
        {
            get
            {
                // Each read clones the original store and rebuilds the grid from the current clump
                // state, so it reflects whatever merges have happened so far.
                var rs = OriginalRasterStore.Clone();
                rs.SetGrid(this.ZValueArrayClumped);
                return rs;
            }
        }

        private bool isNull(double value) //convenience method
        {
            // Exact comparison against NullValue; a NaN null value never matches here, because
            // CompareTo treats NaN as equal only to NaN and the grid values must carry that same
            // NaN.
            return value.CompareTo(OriginalRasterStore.NullValue) == 0;
        }

        /// <summary>
        /// a double array with dimensions that match the RasterStore object containing z values produced from clump data
        /// </summary>
        public double[,] ZValueArrayClumped
        {
            get
            {
                var nullValue = OriginalRasterStore.NullValue;
                var xSize = OriginalRasterStore.ColumnCount;
                var ySize = OriginalRasterStore.RowCount;

                // This is the same array as OriginalRasterStoreGrid, not a copy, so writing merged
                // values here also changes the original grid that TotalArea and null detection
                // read.
                var zValues = OriginalRasterStoreGrid;

                var clumpEnumerator = (System.Collections.IDictionaryEnumerator) OriginalClumpMembers.GetEnumerator();
                var currentCellValue = 0;
                while (clumpEnumerator.MoveNext())
                {
                    var thisClumpList = (List<ClumpSegment>) clumpEnumerator.Value; ;
                    var currentZValue = OriginalClumpValues[(uint) clumpEnumerator.Key];

                    foreach (var thisSegment in thisClumpList)
                    {
                        for (uint i = 0; i < thisSegment.Length; i++)
                        {
                            var thisIndex = thisSegment.StartIndex + i;
                            currentCellValue++;
                            // Segments store flat row-major indices; the point's X is the column
                            // and Y the row, matching the [column, row] layout of the grid.
                            var thisPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(xSize, ySize, thisIndex);
                            zValues[thisPoint.X, thisPoint.Y] = currentZValue;

                        }
                    }
                }
                return zValues;
            }

        }

        /// <summary>
        /// A dictionary containing ClumpData objects created from the raster values which are used to determine zone values and sizes
        /// </summary>
        public Dictionary<uint, List<ClumpSegment>> OriginalClumpMembers { get; set; }

        public Dictionary<uint, double> OriginalClumpValues { get; set; }

        public uint[,] OriginalClumpIdArray { get; set; }

        /// <summary>
        /// The method used to determine the cutoff point for small zone consolidation.
        /// </summary>
        public ZoneConsolidationCuttofMethods ConsolidationCutoffMethod
        {
            get { return _consolidationCutoffMethod; }
            set
            {
                if (_consolidationCutoffMethod != value)
                {
                    _consolidationCutoffMethod = value;
                }
            }
        }

        /// <summary>
        /// minimum Area used for cutoff method consolidation
        /// </summary>
        public double MinimumArea
        {
            get { return _minimumArea; }
            set
            {
                if (_minimumArea != value)
                {
                    _minimumArea = value;
                    if (_minimumArea < 0) _minimumArea = 0;
                    // The result is discarded; reading CutoffAreaPixelCount here only evaluates
                    // the cutoff (and, for the percent method, caches TotalArea).
                    _ = CutoffAreaPixelCount;
                }
            }
        }

        /// <summary>
        /// minimum percent of total raster area used for cutoff method consolidation
        /// </summary>
        public double MinimumPercent
        {
            get { return _minimumPercent; }
            set
            {
                if (_minimumPercent != value)
                {
                    _minimumPercent = value;
                    if (_minimumPercent < 0) _minimumPercent = 0;
                    _ = CutoffAreaPixelCount;
                }
            }
        }

        /// <summary>
        /// The total areal coverage of the raster in square units (based on the CellArea field in the input raster store)
        /// </summary>
        public double TotalArea
        {
            get
            {
                // NaN marks "not yet computed"; the total is counted once and cached, so it
                // ignores later changes to the grid.
                if (double.IsNaN(_totalArea))
                {
                    _totalArea = 0;
                    for (var i = 0; i < OriginalRasterStore.ColumnCount; i++)
                    {
                        for (var j = 0; j < OriginalRasterStore.RowCount; j++)
                        {
                            if (!isNull(OriginalRasterStoreGrid[i, j])) _totalArea++;
                        }
                    }
                    // Only non-null cells count. Example: 400 valid cells with CellArea 25 give
                    // 10000.
                    _totalArea = Math.Round(_totalArea * OriginalRasterStore.CellArea, 2);
                }
                return _totalArea;
            }
        }

        public double NumberOfZones
        {
            get { return OriginalClumpValues.Count; }
        }

        /// <summary>
        /// returns the area of the smallest zone based on the number of grid pixels in each zone x the cell area as read from the original input RasterStore object containing the data being analyzed for zones - this value is then rounded to 2 decimal places
        /// </summary>
        public double MinZoneArea
        {
            get
            {
                // With no zones the loop never runs and int.MaxValue times CellArea is returned;
                // MaxZoneArea likewise returns int.MinValue times CellArea.
                var minZonePixelCount = int.MaxValue;
                foreach (var clumpMembers in OriginalClumpMembers.Values)
                {
                    var thisClumpSize = 0;
                    foreach (var cs in clumpMembers)
                    {
                        thisClumpSize += cs.Length;
                    }

                    if (thisClumpSize < minZonePixelCount) minZonePixelCount = thisClumpSize;

                    // One cell is the smallest possible zone, so the scan can stop early.
                    if (minZonePixelCount == 1) break;
                }
                return Math.Round(minZonePixelCount * OriginalRasterStore.CellArea, 2);
            }
        }

        /// <summary>
        /// returns the area of the largest zone based on the number of grid pixels in each zone x the cell area as read from the original input RasterStore object containing the data being analyzed for zones - this value is then rounded to 2 decimal places
        /// </summary>
        public double MaxZoneArea
        {
            get
            {
                var maxZonePixelCount = int.MinValue;
                foreach (var clumpMembers in OriginalClumpMembers.Values)
                {
                    var thisClumpSize = 0;
                    foreach (var cs in clumpMembers)
                    {
                        thisClumpSize += cs.Length;
                    }

                    if (thisClumpSize > maxZonePixelCount) maxZonePixelCount = thisClumpSize;
                }
                return Math.Round(maxZonePixelCount * OriginalRasterStore.CellArea, 2);
            }
        }

        /// <summary>
        /// The cutoff value in pixels used to consolidate small sized zones based on the zoneConsolidationCutoffMethod type specified in the class constructor
        /// </summary>
        public int CutoffAreaPixelCount
        {
            get
            {
                var cutoffVal = 0;
                switch (ConsolidationCutoffMethod)
                {
                    case ZoneConsolidationCuttofMethods.Absolute:
                        // Example: MinimumArea 10000 with CellArea 25 gives a cutoff of 400 cells.
                        cutoffVal = Convert.ToInt32(Math.Round(MinimumArea / OriginalRasterStore.CellArea));
                        break;
                    case ZoneConsolidationCuttofMethods.Relative:
                        // Example: TotalArea 1,000,000, MinimumPercent 1 and CellArea 25 give
                        // 10000 / 25 = 400 cells.
                        cutoffVal = Convert.ToInt32(Math.Round((TotalArea * (MinimumPercent / 100)) / OriginalRasterStore.CellArea));
                        break;
                    case ZoneConsolidationCuttofMethods.None:
                        break;
                }

                return cutoffVal;
            }
        }

        #endregion //end of properties

        #region private/protected methods

        /// <summary>
        /// checks to see if the StatusEvent event has any subscribers, if it does it raises the event
        /// </summary>
        /// <param name="percentProgress">the percentage of raster data which has been processed</param>
        /// <param name="status">a status message indicating what step the raster processing is working on</param>
        private void raiseStatusEvent(int percentProgress, string status)
        {
            if (StatusEvent != null)// if there are subscribers to the StatusEvent event 
            {
                StatusEvent(this, new KeyValuePair<int, string>(percentProgress, status)); //call the subscribers and include the progress and status message
            }
        }

        #endregion //end of private/protected methods

        #region public methods

        /// <summary>
        /// starts the zone consolidation process and returns the consolidated raster store once complete
        /// </summary>
        public RasterStoreFast ConsolidateImmediate()
        {
            // Captured once before the passes so progress is always measured against the
            // starting zone count.
            _originalClumpMembersCount = OriginalClumpMembers.Count;
            return ConsolidateImmediateEx();
        }

        /// <summary>
        /// This method is used internally to consolidate the smallest zones until no zones remain which are smaller than the specified cutoff threshold
        /// </summary>
        private RasterStoreFast ConsolidateImmediateEx()
        {
            var progress = 0;

            if (ConsolidationCutoffMethod != ZoneConsolidationCuttofMethods.None)
            {
                var keysSortedByCountArray = getSortedArrayOfKeysAndCounts(); //in ascending order
                uint thisClumpSmallestKey;

                // Rebuilt on every restart because merges change which ids are adjacent to
                // null groups.
                var nullClumpGroups = ZoneClump.GetSetOfNullClumpIds(OriginalRasterStoreGrid, OriginalRasterStore.NullValue, OriginalClumpIdArray);

                var startIndex = 0; //the index of the keysSortedByCountArray from which to start since we want to skip null zones
                var repeat = true;
                while (repeat)
                {
                    startIndex = 0;
                    repeat = false;
                    for (var i = 0; i < keysSortedByCountArray.Length; i++)
                    {
                        thisClumpSmallestKey = keysSortedByCountArray[i][0]; //the smallest zone ID
                        var thisClumpCountCheck = OriginalClumpMembers[thisClumpSmallestKey].Sum(x => x.Length);
                        // The array is sorted ascending, so once one zone exceeds the cutoff every
                        // later zone does too.
                        if (thisClumpCountCheck > CutoffAreaPixelCount) break; //while in sorted ascending order and the smallest zone is bigger than the cutoff, we're done

                        var surroundingClumps = ZoneClump.GetSurroundingClumps(OriginalClumpMembers, thisClumpSmallestKey, OriginalClumpIdArray, nullClumpGroups);
                        // No neighbours means nothing can receive this zone; startIndex counts
                        // such zones so the later check can look past them.
                        if (surroundingClumps.Count == 0) //this zone area is a null zone (need to skip to the next smallest zone to consolidate instead)
                        {
                            startIndex++;
                            continue;
                        }

                        //else - allocate the long border
                        var borderData = new double[surroundingClumps.Count][];
                        var count = 0;
                        foreach (var kvPair in surroundingClumps)
                        {
                            borderData[count] = new[] { kvPair.Key, kvPair.Value };
                            count++;
                        }
                        // Sorted ascending by shared border length, so the last entry is the
                        // neighbour with the longest border; ties go to whichever the sort leaves
                        // last.
                        Array.Sort(borderData, (x, y) => (x[1]).CompareTo(y[1]));
                        var receiverKey = (uint)borderData[borderData.Length - 1][0];
                        var receiverCountBeforeMerge = OriginalClumpMembers[receiverKey].Sum(x => x.Length);

                        // The receiver takes the smaller zone's segments and, after the id change
                        // below, its cells, but keeps its own value.
                        OriginalClumpMembers[receiverKey].AddRange(OriginalClumpMembers[thisClumpSmallestKey]);

                        var receiverCountAfterMerge = OriginalClumpMembers[receiverKey].Sum(x => x.Length);
                        ZoneClump.ChangeClumpId(thisClumpSmallestKey, receiverKey, OriginalClumpMembers, OriginalClumpIdArray);

                        OriginalClumpValues.Remove(thisClumpSmallestKey);
                        OriginalClumpMembers.Remove(thisClumpSmallestKey);

                        // Example: 1000 zones at the start and 750 left gives 25 percent.
                        var prog = 100d - (100d * OriginalClumpMembers.Count / _originalClumpMembersCount);
                        if (prog > progress)//this is to ensure the progress only gets incremented by whole numbers
                        {
                            progress = (int)Math.Ceiling(prog);
                            raiseStatusEvent(progress, "Removing small zones... ");
                        }

                        // A receiver crossing the cutoff changes the ordering, so the sorted array
                        // is stale; the whole pass restarts from a fresh sort.
                        if (receiverCountBeforeMerge <= CutoffAreaPixelCount && receiverCountAfterMerge >= CutoffAreaPixelCount) //it was below the cut off before adding the pixels from the smallest merged zone and is at or above it after the merge occurs 
                        {
                            //need to start the process over, since the order of things may have changed after removing this zone
                            nullClumpGroups = ZoneClump.GetSetOfNullClumpIds(OriginalRasterStoreGrid, OriginalRasterStore.NullValue, OriginalClumpIdArray);
                            repeat = true;
                            break;
                        }
                        if (receiverCountAfterMerge < CutoffAreaPixelCount)
                        {
                            // A receiver still under the cutoff means the outer while loop will
                            // run another pass after re-sorting.
                            repeat = true; //we'll just keep smashing zones together until we have a valid zone size - this can result in a whole lot of zone removal in some cases
                        }
                        else
                        {
                            repeat = false;
                        }

                    }//for

                    //below here is just a sanity check to make sure we actually did remove all the zones smaller than the cut off and didn't accidentally skip a zone somehow
                    keysSortedByCountArray = getSortedArrayOfKeysAndCounts();
                    // Re-sort and check the first zone past the skipped ones; if it is still under
                    // the cutoff, another pass is made.
                    if (startIndex < keysSortedByCountArray.Length && keysSortedByCountArray[startIndex][1] < CutoffAreaPixelCount) repeat = true;

                } //while (smallestZoneWasSmashed)

            }//if(zoneConsolidationCutoffMethod != ZoneConsolidationCuttofMethods.None)
            return ConsolidatedRasterStore;
        }//private void consolidateImmediateEx()

        #endregion //end of Methods

        #region util methods

        /// <summary>
        /// Returns an array sorted in a ascending order based on the zone area (clump values) representing the key of the see zone() dictionary and the number of grid cells in the zone as the corresponding second index in the array
        /// </summary>
        /// <returns></returns>
        private uint[][] getSortedArrayOfKeysAndCounts()
        {
            // Each row is { zone id, cell count }; the count is cast to uint, matching the key
            // type.
            var fullArray = new uint[OriginalClumpMembers.Count][];
            var iterator = 0;
            foreach (var kvPair in OriginalClumpMembers)
            {
                var clumpCount = kvPair.Value.Sum(x => x.Length);
                fullArray[iterator] = new[] { kvPair.Key, (uint)clumpCount };
                iterator++;
            }
            //sort it
            Array.Sort(fullArray, (x, y) => (x[1]).CompareTo(y[1])); //this is technically a jagged array since each new row is contained within a new array

            return fullArray;

        }

        #endregion //end of util methods

    }//end of class


}//end of namespace
