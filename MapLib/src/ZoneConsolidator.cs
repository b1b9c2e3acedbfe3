/*
 * Splits a raster into zones of connected cells that share a value, then merges each zone below a
 * size cutoff into the neighbour it borders most. The constructor labels the zones once with a
 * row-by-row scan and records each zone's value. It drops null-valued zones that touch the grid
 * edge and copies the result into a working "current" set. Consolidate changes only the current
 * members, values and id grid, so lowering the cutoff means copying the originals again, which the
 * property setters do. Cells are identified by row-major index, while grids are indexed [column,
 * row].
 */
using CommonLib.HelperCode;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;


namespace MapLib
{
   /// <summary>
   /// The Original* members hold the labelled baseline and the Current* members hold the working
   /// copy that consolidation changes. T needs a parameterless constructor because
   /// ConsolidatedRasterStore creates a new store on every read.
   /// </summary>
   public class ZoneConsolidator<T> : INotifyPropertyChanged where T:RasterStore, new()
   {
      #region Events

      #region Delegates

      /// <summary>
      /// Signature of ConsolidationUpdatedEvent. Consolidate raises that event at the end of every
      /// call, including when the cutoff method is None.
      /// </summary>
      public delegate void ConsolidationUpdatedHandler(object sender, EventArgs e);

      #endregion

      /// <summary>
      /// Occurs when a consolidation pass has finished.
      /// </summary>
      public event ConsolidationUpdatedHandler ConsolidationUpdatedEvent;
      #endregion

      #region Objects and Variables
      private ZoneConsolidationCuttofMethods _consolidationCutoffMethod;
      /// <summary>
      /// These defaults are overwritten by the constructor, which stores the same minimumZoneSize
      /// in both fields.
      /// </summary>
      private double _minimumArea = 10000;
      private double _minimumPercent = 1;
      /// <summary>
      /// NaN marks TotalArea as not yet computed. Once it is set the value is reused, and nothing
      /// here clears it.
      /// </summary>
      private double _totalArea = double.NaN;
      #endregion

      #region Constructors
      /// <summary>
      /// minimumZoneSize becomes both MinimumArea and MinimumPercent, so Absolute reads it as an
      /// area in raster units and Relative reads it as a percent of TotalArea. The constructor
      /// labels and clones the zones but does not consolidate; Consolidate, or a change to a cutoff
      /// property, must follow before the current zones differ from the originals.
      /// </summary>
      public ZoneConsolidator(T rasterStore, ZoneConsolidationCuttofMethods consolidationCutoffMethod, double minimumZoneSize)
      {
         OriginalRasterStore = rasterStore;

         _consolidationCutoffMethod = consolidationCutoffMethod;

         _minimumArea = minimumZoneSize;
         _minimumPercent = minimumZoneSize;

         // Labelling must run first because fillClumpValues reads each zone's first member from
         // OriginalClumpMembers.
         findOriginalZonesByScanMethod();
         fillClumpValues();

         List<uint> clumpsToRemove = new List<uint>();

         // Candidates are collected first and removed afterwards because a Dictionary cannot be
         // changed while it is being enumerated.
         IDictionaryEnumerator clumpValuesEnumerator = OriginalClumpValues.GetEnumerator();

         while(clumpValuesEnumerator.MoveNext())
         {
            if(isNull((double)clumpValuesEnumerator.Value))
            {
               clumpsToRemove.Add((uint)clumpValuesEnumerator.Key);
            }
         }

         for(int i = 0; i < clumpsToRemove.Count; i++)
         {
            // Only null zones that touch the grid edge, such as a no-data frame around the data,
            // are dropped. Enclosed null zones stay and can be filled by consolidation. The
            // dropped ids remain in OriginalClumpIdArray, but neighbour lookups skip null cells,
            // so those ids are never used as keys.
            if(clumpIsOnBorder(clumpsToRemove[i]))
            {
               OriginalClumpValues.Remove(clumpsToRemove[i]);
               OriginalClumpMembers.Remove(clumpsToRemove[i]);
            }
         }

         GC.Collect();

         // The current set starts as an independent copy, so later consolidation never alters the
         // originals.
         cloneOriginalZones();
      }
      #endregion

      #region Properties
      public T OriginalRasterStore { get; set; }

      /// <summary>
      /// Each read creates a new store, copies the original's metadata and gives it a freshly built
      /// consolidated grid, so repeated reads return separate objects.
      /// </summary>
      public T ConsolidatedRasterStore
      {
         get
         {
            //Build it fresh each time...
            T newRasterStore = new T();
            newRasterStore.RasterDataType = OriginalRasterStore.RasterDataType;
            newRasterStore.RasterName = OriginalRasterStore.RasterName;
            newRasterStore.Description = OriginalRasterStore.Description;
            newRasterStore.Comments = OriginalRasterStore.Comments;
            newRasterStore.ColorTableList = OriginalRasterStore.ColorTableList;
            newRasterStore.ContinuousColorTable = OriginalRasterStore.ContinuousColorTable;
            newRasterStore.Envelope = OriginalRasterStore.Envelope;
            newRasterStore.NullValue = OriginalRasterStore.NullValue;
            newRasterStore.UTMNS = OriginalRasterStore.UTMNS;
            newRasterStore.UTMZone = OriginalRasterStore.UTMZone;
            newRasterStore.SetGrid(ZValueArrayClumped);

            return newRasterStore;
         }
      }

      /// <summary>
      /// double.CompareTo, unlike ==, treats two NaN values as equal, so a NaN null value is still
      /// recognised.
      /// </summary>
      private bool isNull(double value)
      {
         return value.CompareTo(OriginalRasterStore.NullValue) == 0;
      }

      public double[,] ZValueArrayClumped
      {
         get
         {
            // Every cell starts at the null value, so cells of zones missing from
            // CurrentClumpMembers, such as the dropped edge null zones, come out as null.
            double[,] currentZValueArrayClumped = GridHelpers.InitializeGridWithValue(OriginalRasterStore.ColumnCount,
                                                                                      OriginalRasterStore.RowCount,
                                                                                      OriginalRasterStore.NullValue);

            IDictionaryEnumerator clumpMembersEnumerator = CurrentClumpMembers.GetEnumerator();
            int count = 0;
            while(clumpMembersEnumerator.MoveNext())
            {

               List<uint> clumpMemberList = (List<uint>)clumpMembersEnumerator.Value;
               // Absorbed zones have already been removed, so their cells are painted with the
               // value of the zone that absorbed them.
               double currentClumpValue = CurrentClumpValues[(uint)clumpMembersEnumerator.Key];

               foreach(uint clumpMember in clumpMemberList)
               {
                  count += 1;

                  // Turns a row-major index back into (column, row). With 4 columns, index 14 is
                  // column 2, row 3.
                  Point<int> rowColPosition = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(OriginalRasterStore.ColumnCount,
                                                                                                   OriginalRasterStore.RowCount,
                                                                                                   clumpMember);

                  currentZValueArrayClumped[rowColPosition.X, rowColPosition.Y] = currentClumpValue;
               }
            }
            return currentZValueArrayClumped;
         }
      }

      public Dictionary<uint, List<uint>> OriginalClumpMembers { get; set; }

      public Dictionary<uint, double> OriginalClumpValues { get; set; }

      public uint[,] OriginalClumpIdArray { get; set; }

      public Dictionary<uint,List<uint>> CurrentClumpMembers { get; set; }

      public Dictionary<uint, double> CurrentClumpValues { get; set; }

      public uint[,] CurrentClumpIdArray { get; set; }

      public ZoneConsolidationCuttofMethods ConsolidationCutoffMethod
      {
         get { return _consolidationCutoffMethod; }
         set
         {
            // A new method can move the cutoff up or down, so the setter always restarts from the
            // original zones before consolidating.
            if(_consolidationCutoffMethod != value)
            {
               _consolidationCutoffMethod = value;

               cloneOriginalZones();

               Consolidate();

               // The zone count and the min/max areas are announced too, because the new
               // consolidation changes them.
               onPropertyChanged(nameof(ConsolidationCutoffMethod), nameof(NumberOfZones), nameof(MaxZoneArea), nameof(MinZoneArea));
            }
         }
      }

      public double MinimumArea
      {
         get { return _minimumArea; }
         set
         {
            // Merges cannot be undone, so the setter compares the cutoff in cells before and after
            // the change. Example with CellArea 100: lowering MinimumArea from 10000 to 5000 drops
            // the cutoff from 100 to 50 cells, which triggers a restore from the originals.
            // Raising the cutoff keeps consolidating from the current state. Under Relative the
            // cell cutoff does not depend on this value, so nothing is restored.
            if(_minimumArea != value)
            {
              //If decreasing need to go back...
              int currAreaPixelCount = CutoffAreaPixelCount;
               _minimumArea = value;

               // Negative values are clamped to 0, which gives a cutoff of 0 cells under Absolute.
               if(_minimumArea < 0)
               {
                  _minimumArea = 0;
               }

               int potentialNewAreaPixelCount = CutoffAreaPixelCount;

               if(currAreaPixelCount > potentialNewAreaPixelCount)
               {
                  cloneOriginalZones();
               }

               Consolidate();

               onPropertyChanged(nameof(MinimumArea), nameof(NumberOfZones), nameof(MaxZoneArea), nameof(MinZoneArea));
            }
         }
      }

      public double MinimumPercent
      {
         get { return _minimumPercent; }
         set
         {
            // Same pattern as MinimumArea, but the cutoff only depends on this value under the
            // Relative method.
            if(_minimumPercent != value)
            {
              //If decreasing need to go back...
              int currAreaPixelCount = CutoffAreaPixelCount; 
               _minimumPercent = value;

               if(_minimumPercent < 0)
               {
                  _minimumPercent = 0;
               }

              int potentialNewAreaPixelCount = CutoffAreaPixelCount;

               if(currAreaPixelCount > potentialNewAreaPixelCount)
               {
                  cloneOriginalZones();
               }
               Consolidate();

               onPropertyChanged(nameof(MinimumPercent), nameof(NumberOfZones), nameof(MaxZoneArea), nameof(MinZoneArea));
            }
         }
      }

      public double TotalArea
      {
         get
         {
            // Counts the non-null cells of the original grid and multiplies by CellArea, rounded
            // to two decimals. For example, 2500 cells of area 400 give 1000000. The count runs
            // only on the first read.
            if(double.IsNaN(_totalArea))
            {

               _totalArea = 0;

               double[,] grid = OriginalRasterStore.GetGrid();
               int columnCount = OriginalRasterStore.ColumnCount;
               int rowCount = OriginalRasterStore.RowCount;

               for(int x = 0; x < columnCount; x++)
               {
                  for(int y = 0; y < rowCount; y++)
                  {
                     if(!isNull(grid[x,y]))
                     {
                        _totalArea += 1;
                     }
                  }
               }

               _totalArea = Math.Round(_totalArea * OriginalRasterStore.CellArea, 2);

            }
            return _totalArea;
         }
      }

      public double NumberOfZones
      {
         // CurrentClumpValues loses an entry for every merge, in step with CurrentClumpMembers, so
         // this is the number of current zones.
         get { return CurrentClumpValues.Count; }
      }

      public double MinZoneArea
      {
         get
         {
            // The loop stops as soon as it finds a size of 1, since no zone can be smaller. With
            // no zones the result is int.MaxValue times CellArea.
            int minimumSize = int.MaxValue;
            int clumpSize;
            foreach(List<uint> clumpMemberList in CurrentClumpMembers.Values)
            {
               clumpSize = clumpMemberList.Count;

               if(clumpSize < minimumSize)
               {
                  minimumSize = clumpSize;
               }

               if(minimumSize == 1)
               {
                  break;
               }
            }

            return Math.Round(minimumSize * OriginalRasterStore.CellArea,2);
         }
      }

      public double MaxZoneArea
      {
         get
         {
            // With no zones the result is int.MinValue times CellArea, which is a negative number.
            int maximumSize = int.MinValue;
            int clumpSize;
            foreach(List<uint> clumpMemberList in CurrentClumpMembers.Values)
            {
               clumpSize = clumpMemberList.Count;

               if(clumpSize > maximumSize)
               {
                  maximumSize = clumpSize;
               }
            }

            return Math.Round(maximumSize * OriginalRasterStore.CellArea, 2);
         }
      }

      public int CutoffAreaPixelCount
      {
         get
         {
            // Converts the active cutoff into a whole number of cells. Absolute: MinimumArea /
            // CellArea, so 10000 / 100 gives 100 cells. Relative: MinimumPercent of TotalArea, so
            // 1% of 1000000 is 10000, which is 100 cells at CellArea 100. Math.Round rounds halves
            // to even, so 2.5 becomes 2. Any other method, including None, gives 0.
            int cutOffPixelCount = 0;

            switch(ConsolidationCutoffMethod)
            {
               case ZoneConsolidationCuttofMethods.Absolute:
                  cutOffPixelCount = Convert.ToInt32(Math.Round(MinimumArea/OriginalRasterStore.CellArea, 0));
                  break;
               case ZoneConsolidationCuttofMethods.Relative:
                  cutOffPixelCount = Convert.ToInt32(Math.Round((TotalArea * (MinimumPercent/100))/OriginalRasterStore.CellArea, 0));
                  break;
            }

            return cutOffPixelCount;

         }
      }
      #endregion

      #region Private Methods

      /// <summary>
      /// Merges zone oldId into newId during the scan: removes oldId's entry, relabels its cells in
      /// OriginalClumpIdArray and appends its members to newId. newId must already exist in
      /// OriginalClumpMembers.
      /// </summary>
      private void changeOriginalClumpId(uint oldId, uint newId)
      {
         List<uint> clumpMemberList = OriginalClumpMembers[oldId];
         OriginalClumpMembers.Remove(oldId);

         foreach(uint clumpMemberId in clumpMemberList)
         {
            Point<int> clumpMemberPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(OriginalRasterStore.ColumnCount,
                                                                                               OriginalRasterStore.RowCount,
                                                                                               clumpMemberId);

            OriginalClumpIdArray[clumpMemberPoint.X, clumpMemberPoint.Y] = newId;
         }
         OriginalClumpMembers[newId].AddRange(clumpMemberList);
      }

      /// <summary>
      /// Only relabels cells in CurrentClumpIdArray; the caller moves the members. It must run
      /// before oldId is removed from CurrentClumpMembers, because the loop reads that list.
      /// </summary>
      private void changeCurrentClumpId(uint oldId, uint newId)
      {
         foreach(uint clumpMemberId in CurrentClumpMembers[oldId])
         {
            Point<int> clumpMemberPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(OriginalRasterStore.ColumnCount,
                                                                                               OriginalRasterStore.RowCount,
                                                                                               clumpMemberId);

            CurrentClumpIdArray[clumpMemberPoint.X, clumpMemberPoint.Y] = newId;
         }
      }

      /// <summary>
      /// Each zone's value is the grid value of its first member. The scan only joins cells that
      /// compare equal, so every member has that value.
      /// </summary>
      private void fillClumpValues()
      {
         OriginalClumpValues = new Dictionary<uint, double>(OriginalClumpMembers.Count);

         double[,] grid = OriginalRasterStore.GetGrid();
         int columnCount = OriginalRasterStore.ColumnCount;
         int rowCount = OriginalRasterStore.RowCount;

         foreach(KeyValuePair<uint,List<uint>> clumpMemberList in OriginalClumpMembers)
         {
            Point<int> clumpMemberPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount,
                                                                                               clumpMemberList.Value.First());
            OriginalClumpValues.Add(clumpMemberList.Key, grid[clumpMemberPoint.X, clumpMemberPoint.Y]);
         }
      }

      /// <summary>
      /// Labels zones of equal value that connect through edges, in one pass over the rows. Each
      /// row is first cut into runs of equal, horizontally adjacent cells. A run then joins the
      /// zone above if any of its cells equals the cell directly above; otherwise it starts a new
      /// zone. Diagonal neighbours never join a zone here.
      /// </summary>
      private void findOriginalZonesByScanMethod()
      {
         OriginalClumpMembers = new Dictionary<uint, List<uint>>();
         OriginalClumpIdArray = new uint[OriginalRasterStore.ColumnCount, OriginalRasterStore.RowCount];

         int columnCount = OriginalRasterStore.ColumnCount;
         int rowCount = OriginalRasterStore.RowCount;

         double[,] grid = OriginalRasterStore.GetGrid();


         // Runs of the current row, keyed by run number. The dictionary is rebuilt for every row.
         Dictionary<uint, List<uint>> clumpRoots = new Dictionary<uint, List<uint>>();
         uint clumpRootId = 0;
         // Zone ids start at 1 so that 0 can mean "no matching zone above".
         uint clumpRootMemberId = 1;



         for(int dataRow = 0; dataRow < rowCount; dataRow++)
         {
            clumpRoots = new Dictionary<uint, List<uint>>();
            clumpRootId = 0;

            for(int dataColumn = 0; dataColumn < columnCount; dataColumn++)
            {

               if(dataColumn.Equals(0))
               {
                  // The first cell of each row always opens run 0, at index dataRow * columnCount.
                  clumpRoots.Add(0, new List<uint>(){Convert.ToUInt32(dataRow*columnCount)});
               }
               else
               {
                  // A cell equal to its left neighbour extends the current run; any other value
                  // opens the next run.
                  if(grid[dataColumn, dataRow].CompareTo(grid[dataColumn-1, dataRow]) == 0)
                  {
                     clumpRoots[clumpRootId].Add(BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columnCount, dataColumn, dataRow));
                  }
                  else
                  {
                     clumpRootId++;
                     clumpRoots.Add(clumpRootId, new List<uint>(){BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columnCount, dataColumn, dataRow)});
                  }
               }
            }

            // The first row has nothing above it, so every run becomes its own zone.
            if(dataRow.Equals(0))
            {

               foreach(List<uint> currClumpRoot in clumpRoots.Values)
               {
                  OriginalClumpMembers.Add(clumpRootMemberId, currClumpRoot);

                  foreach(uint clumpMemberId in currClumpRoot)
                  {
                     Point<int> clumpMemberPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, clumpMemberId);
                     OriginalClumpIdArray[clumpMemberPoint.X, clumpMemberPoint.Y] = clumpRootMemberId;
                  }

                  clumpRootMemberId++;
               }
            }
            else
            {

               uint adjacentClump = 0;


               foreach(List<uint> currClumpRoot in clumpRoots.Values)
               {
                  //Look for grouping above...
                  adjacentClump = 0;

                  foreach(uint rootMemberId in currClumpRoot)
                  {
                     Point<int> clumpMemberPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, rootMemberId);

                     // Only the cell directly above is compared, so runs link vertically and never
                     // diagonally.
                     if(grid[clumpMemberPoint.X, clumpMemberPoint.Y].CompareTo(grid[clumpMemberPoint.X, clumpMemberPoint.Y-1]) == 0)
                     {
                        // The first match fixes the zone this run joins. A later match with a
                        // different id means the run connects two zones, like the bottom of a U
                        // whose arms are labelled 3 and 5. Zone 5 is then merged into 3 so both
                        // arms share one id.
                        if(adjacentClump.Equals(0))
                        {
                           adjacentClump = OriginalClumpIdArray[clumpMemberPoint.X, clumpMemberPoint.Y-1];
                        }
                        else
                        {
                           //if the value does not match it was not assigned, but if thats the case we will catch it here...
                           if(!adjacentClump.Equals(OriginalClumpIdArray[clumpMemberPoint.X, clumpMemberPoint.Y-1]))
                           {
                              changeOriginalClumpId(OriginalClumpIdArray[clumpMemberPoint.X, clumpMemberPoint.Y-1],
                                                    adjacentClump);
                           }
                        }
                     }
                  }

                  //Connect surrounding clumps
                  if(adjacentClump > 0)
                  {
                     foreach(uint rootMember in currClumpRoot)
                     {
                        Point<int> clumpMemberPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount,
                                                                                                           rootMember);
                        OriginalClumpMembers[adjacentClump].Add(rootMember);
                        OriginalClumpIdArray[clumpMemberPoint.X, clumpMemberPoint.Y] = adjacentClump;
                     }
                  }
                  else
                  {
                     // With no match above, the run becomes a new zone under the next free id.
                     OriginalClumpMembers.Add(clumpRootMemberId, currClumpRoot);
                     foreach(uint rootMember in currClumpRoot)
                     {
                        Point<int> clumpMemberPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount,
                                                                                                           rootMember);
                        OriginalClumpIdArray[clumpMemberPoint.X, clumpMemberPoint.Y] = clumpRootMemberId;
                     }
                     clumpRootMemberId++;

                     if(clumpRootMemberId.Equals(uint.MaxValue))
                     {
                        Console.WriteLine("s");
                     }
                  }
               }
            }
         }
      }
      #endregion

      #region Public Methods

      /// <summary>
      /// Runs the same merging pass as Consolidate, but raises no ConsolidationUpdatedEvent and
      /// returns a newly built consolidated store.
      /// </summary>
      public T ConsolidateImmediate()
      {

         if(ConsolidationCutoffMethod != ZoneConsolidationCuttofMethods.None)
         {
            uint largestClumpId;

            restart:
            uint[][] clumpIds = new uint[CurrentClumpMembers.Count][];
            int idCount = 0;
            foreach(KeyValuePair<uint, List<uint>> tList in CurrentClumpMembers)
            {
               clumpIds[idCount] = new uint[] { tList.Key, Convert.ToUInt32(tList.Value.Count) };
               idCount++;
            }

            //Sort by clump size... 
            Array.Sort(clumpIds, (x, y) => (x[1]).CompareTo(y[1]));

            for(int c = 0; c< clumpIds.Length; c++)
            {
               //Assuming index [1] is always sorted....
               uint currClumpId = clumpIds[c][0];

               // Is it small enough to be consolidated, if not break out...
               if(CurrentClumpMembers[currClumpId].Count > CutoffAreaPixelCount)
               {
                  break;
               }

               Hashtable surroundingClumps = getSurroundingClumps(currClumpId);

               if(surroundingClumps.Count == 0)
               {
                  continue;
               }

               double[][] tList = new double[surroundingClumps.Count][];
               IDictionaryEnumerator surroundingClumpsEnumerator = surroundingClumps.GetEnumerator();

               var count = 0;

               while(surroundingClumpsEnumerator.MoveNext())
               {
                  tList[count] = new double[] { (uint)surroundingClumpsEnumerator.Key, (double)surroundingClumpsEnumerator.Value };
                  count++;
               }


               Array.Sort(tList, (x, y) => (x[1]).CompareTo(y[1]));

               largestClumpId = (uint)tList[tList.Length-1][0];

               int a1 = CurrentClumpMembers[largestClumpId].Count;

               foreach(uint clumpMemberList in CurrentClumpMembers[currClumpId])
               {
                  CurrentClumpMembers[largestClumpId].Add(clumpMemberList);
               }

               int a2 = CurrentClumpMembers[largestClumpId].Count;

               changeCurrentClumpId(currClumpId, largestClumpId);
               CurrentClumpValues.Remove(currClumpId);
               CurrentClumpMembers.Remove(currClumpId);

               //If we have crossed the boundary, start the pass again from a fresh sort
               if(a1 <= CutoffAreaPixelCount && a2 >= CutoffAreaPixelCount)
               {
                  goto restart;
               }
            }
         }

         return ConsolidatedRasterStore;
      }

      /// <summary>
      /// Merges every current zone at or below CutoffAreaPixelCount cells into the neighbour with
      /// the largest border weight, working from the smallest zone upward. Repeated calls continue
      /// from the present current state. With method None nothing is merged, but the event is still
      /// raised.
      /// </summary>
      public void Consolidate()
      {

         if(ConsolidationCutoffMethod != ZoneConsolidationCuttofMethods.None)
         {
            uint largestClumpId;

            restart:
            uint[][] clumpIds = new uint[CurrentClumpMembers.Count][];
            int idCount = 0;
            foreach(KeyValuePair<uint, List<uint>> tList in CurrentClumpMembers)
            {
               clumpIds[idCount] = new uint[] { tList.Key, Convert.ToUInt32(tList.Value.Count) };
               idCount++;
            }

            //Sort by clump size... 
            Array.Sort(clumpIds, (x, y) => (x[1]).CompareTo(y[1]));

            for(int c = 0; c< clumpIds.Length; c++)
            {
               //Assuming index [1] is always sorted....
               uint currClumpId = clumpIds[c][0];

               // Is it small enough to be consolidated, if not break out...
               if(CurrentClumpMembers[currClumpId].Count > CutoffAreaPixelCount)
               {
                  // The order comes from the snapshot sizes, but this check uses the live size.
                  // Because the list is ascending, the first zone above the cutoff ends the pass.
                  break;
               }

               // Each neighbouring zone gets 1 per shared edge and 0.5 per shared corner, summed
               // over all member cells.
               Hashtable surroundingClumps = getSurroundingClumps(currClumpId);

               // If a candidate has no countable neighbour, it is skipped and the pass goes on to
               // the larger candidates.
               if(surroundingClumps.Count == 0)
               {
                  continue;
               }

               double[][] tList = new double[surroundingClumps.Count][];
               IDictionaryEnumerator surroundingClumpsEnumerator = surroundingClumps.GetEnumerator();

               int count = 0;

               while(surroundingClumpsEnumerator.MoveNext())
               {
                  tList[count] = new double[] { (uint)surroundingClumpsEnumerator.Key, (double)surroundingClumpsEnumerator.Value };
                  count++;
               }


               // The ascending sort by weight puts the heaviest neighbour last. Array.Sort is not
               // stable, so the order does not decide which of two equal-weight neighbours wins.
               Array.Sort(tList, (x, y) => (x[1]).CompareTo(y[1]));

               // The id was stored as a double; every uint value fits exactly in a double, so the
               // cast back returns the same id.
               largestClumpId = (uint)tList[tList.Length-1][0];

               int a1 = CurrentClumpMembers[largestClumpId].Count;

               foreach(uint clumpMemberList in CurrentClumpMembers[currClumpId])
               {
                  CurrentClumpMembers[largestClumpId].Add(clumpMemberList);
               }

               int a2 = CurrentClumpMembers[largestClumpId].Count;

               // Relabelling has to come before the removals, because changeCurrentClumpId reads
               // the member list of currClumpId. The absorbed zone's value is dropped, so its
               // cells take the neighbour's value.
               changeCurrentClumpId(currClumpId, largestClumpId);
               CurrentClumpValues.Remove(currClumpId);
               CurrentClumpMembers.Remove(currClumpId);

               //If we have crossed the boundary, start the pass again from a fresh sort
               if(a1 <= CutoffAreaPixelCount && a2 >= CutoffAreaPixelCount)
               {
                  // a1 and a2 are the neighbour's size before and after absorbing. Suppose it
                  // grows from 90 to 110 cells with a cutoff of 100. Its snapshot entry still
                  // shows 90 and sits among the candidates, and its live size would end the loop
                  // there. Rebuilding and resorting puts it back in order.
                  goto restart;
               }
            }
         }

         // Raised after every call, whether or not any zone was merged.
         if(ConsolidationUpdatedEvent != null)
         {
            ConsolidationUpdatedEvent(this, new EventArgs());
         }
      }

      /// <summary>
      /// Example: a one-cell zone with zone B to its right and at both right-hand corners gets B =
      /// 1 + 0.5 + 0.5 = 2. A cell that touches several members is counted once for each of them.
      /// </summary>
      private Hashtable getSurroundingClumps(uint clumpId)
      {
         Hashtable surroundingClumpsHashTable = new Hashtable();
         List<uint> clumpMemberList = CurrentClumpMembers[clumpId];
         Point<int> clumpMemberPoint = new Point<int>();

         // The raster grid is read here only for the null test in examinePointOfInterest.
         double[,] grid = OriginalRasterStore.GetGrid();

         foreach(uint clumpMember in clumpMemberList)
         {
            Point<int> rowColPosition = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(OriginalRasterStore.ColumnCount,
                                                                                             OriginalRasterStore.RowCount,
                                                                                             clumpMember);


            //Top left corner...
            clumpMemberPoint = new Point<int>(rowColPosition.X-1, rowColPosition.Y-1);
            examinePointOfInterest(grid,clumpMemberPoint, .5, clumpId, ref surroundingClumpsHashTable);

            //left...
            clumpMemberPoint = new Point<int>(rowColPosition.X-1, rowColPosition.Y);
            examinePointOfInterest(grid, clumpMemberPoint, 1, clumpId, ref surroundingClumpsHashTable);

            //Bottom left corner...
            clumpMemberPoint = new Point<int>(rowColPosition.X-1, rowColPosition.Y+1);
            examinePointOfInterest(grid, clumpMemberPoint, .5, clumpId, ref surroundingClumpsHashTable);

            //Bottom...
            clumpMemberPoint = new Point<int>(rowColPosition.X, rowColPosition.Y+1);
            examinePointOfInterest(grid, clumpMemberPoint, 1, clumpId, ref surroundingClumpsHashTable);

            //Bottom right corner...
            clumpMemberPoint = new Point<int>(rowColPosition.X+1, rowColPosition.Y+1);
            examinePointOfInterest(grid, clumpMemberPoint, .5, clumpId, ref surroundingClumpsHashTable);

            //right...
            clumpMemberPoint = new Point<int>(rowColPosition.X+1, rowColPosition.Y);
            examinePointOfInterest(grid, clumpMemberPoint, 1, clumpId, ref surroundingClumpsHashTable);

            //Top right corner...
            clumpMemberPoint = new Point<int>(rowColPosition.X+1, rowColPosition.Y-1);
            examinePointOfInterest(grid, clumpMemberPoint, .5, clumpId, ref surroundingClumpsHashTable);

            //top...
            clumpMemberPoint = new Point<int>(rowColPosition.X, rowColPosition.Y-1);
            examinePointOfInterest(grid, clumpMemberPoint, 1, clumpId, ref surroundingClumpsHashTable);
         }

         return surroundingClumpsHashTable;
      }

      private void examinePointOfInterest(double[,] grid, Point<int> point, double value, uint currClumpId, ref Hashtable surroundingClumps)
      {
         // Only cells strictly inside the grid count. On a 5 by 5 grid that means columns and rows
         // 1 to 3, so edge cells never count as neighbours. Null cells and cells of the same zone
         // are skipped; any other cell adds the weight to its zone's running total.
         if((point.X > 0) && (point.Y > 0) && (point.X < OriginalRasterStore.ColumnCount-1) && (point.Y < OriginalRasterStore.RowCount-1))
         {
            uint clumpIdOfPoint = getClumpIdOfPoint(point);
            if(!isNull(grid[point.X,point.Y]) && clumpIdOfPoint != currClumpId)
            {
               if(!surroundingClumps.ContainsKey(clumpIdOfPoint))
               {
                  surroundingClumps.Add(clumpIdOfPoint, value);
               }
               else
               {
                  surroundingClumps[clumpIdOfPoint] = (double)surroundingClumps[clumpIdOfPoint] + value;
               }
            }
         }
      }

      /// <summary>
      /// Reads the current ids, so after a merge a cell reports the zone that absorbed it.
      /// </summary>
      private uint getClumpIdOfPoint(Point<int> point)
      {
         return CurrentClumpIdArray[point.X, point.Y];
      }

      /// <summary>
      /// Returns true as soon as any member lies in the first or last column or row.
      /// </summary>
      private bool clumpIsOnBorder(uint clumpId)
      {
         foreach(uint clumpMemberIndex in OriginalClumpMembers[clumpId])
         {
            Point<int> pixelPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(OriginalRasterStore.ColumnCount, OriginalRasterStore.RowCount, clumpMemberIndex);

            if(pixelPoint.X == 0 || pixelPoint.Y == 0 || pixelPoint.X == (OriginalRasterStore.ColumnCount-1) || pixelPoint.Y == (OriginalRasterStore.RowCount-1))
            {
               return true;
            }
         }

         return false;
      }

      /// <summary>
      /// Makes new member lists, a new value dictionary and a new id grid, so consolidating the
      /// current set leaves the originals intact. Array.Copy copies the 2D array element by
      /// element, which lines up because both arrays have the same dimensions.
      /// </summary>
      private void cloneOriginalZones()
      {
         CurrentClumpMembers = OriginalClumpMembers.ToDictionary(kv => kv.Key, kv => new List<uint>(kv.Value));
         CurrentClumpValues = new Dictionary<uint, double>(OriginalClumpValues);
         CurrentClumpIdArray = new uint[OriginalClumpIdArray.GetLength(0), OriginalClumpIdArray.GetLength(1)];
         Array.Copy(OriginalClumpIdArray, CurrentClumpIdArray, OriginalClumpIdArray.Length);
      }
      #endregion
      #region OnPropertyChanged
      public event PropertyChangedEventHandler PropertyChanged;
      /// <summary>
      /// Raises PropertyChanged for propName and then for each extra name. The callers here pass
      /// propName explicitly, so CallerMemberName does not supply it.
      /// </summary>
      void onPropertyChanged([CallerMemberName] String propName = null, params String[] propNames)
      {
         foreach(String name in new[] { propName }.Concat(propNames))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
      }

      #endregion
   }
}
