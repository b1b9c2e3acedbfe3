/*
 * Divides the cell values of a raster into classes and builds a new raster in which each cell
 * holds the midpoint value of its class. Classify computes class breaks for the chosen method
 * (standard deviation steps, equal interval or equal count) from the store's ZStatistics or cell
 * values. Assigning ClassBreaks rebuilds ClassDetailsList, recomputes the grid of class indices in
 * ZValueArrayClassified, totals each class's area and raises ClassificationUpdatedEvent. Changing
 * the method (except to Custom) or one of its parameters through the properties reruns Classify.
 * ClassifiedRasterStore reads the class index grid together with the original grid to build a
 * fresh store carrying the same metadata.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MapLib
{
    /// <summary>
    /// T needs a parameterless constructor so that ClassifiedRasterStore can create a new store of
    /// the same type.
    /// </summary>
    public class GridClassifier<T> : INotifyPropertyChanged where T : RasterStore, new()
    {
        private ClassificationMethods _classificationMethod;
        /// <summary>
        /// Defaults are a one standard deviation step and eight classes for both the equal interval
        /// and equal area methods.
        /// </summary>
        private double _intervalForStdDev = 1;
        private int _numClassesForEqualInterval = 8;
        private int _numClassesForEqualArea = 8;
        private List<double> _classBreaks = new List<double>();

        /// <summary>
        /// Constructor
        /// </summary>
        public GridClassifier()
        {
        }

        /// <summary>
        /// Constructor that takes a raster store
        /// </summary>
        /// <param name="rasterStore">original raster store</param>
        public GridClassifier(T rasterStore)
        {
            // ZValueArrayClassified starts as CloneGrid of the store's grid and holds class
            // indices only after the first ClassBreaks assignment. Until then ClassDetailsList is
            // null.
            OriginalRasterStore = rasterStore;
            OriginalRasterStoreGrid = GridHelpers.CloneGrid(rasterStore.GetGrid());
            ZValueArrayClassified = GridHelpers.CloneGrid(rasterStore.GetGrid());
        }

        /// <summary>
        /// The method and parameters are written to the fields directly, bypassing the setters, so
        /// nothing is classified until Classify runs or a property changes.
        /// </summary>
        public GridClassifier(T rasterStore, ClassificationMethods classificationMethod, double intervalForStdDev, int numClassesForEqualInterval, int numClassesForEqualArea)
        {
            OriginalRasterStore = rasterStore;
            OriginalRasterStoreGrid = GridHelpers.CloneGrid(rasterStore.GetGrid());
            ZValueArrayClassified = GridHelpers.CloneGrid(rasterStore.GetGrid());

            _classificationMethod = classificationMethod;
            _intervalForStdDev = intervalForStdDev;
            _numClassesForEqualInterval = numClassesForEqualInterval;
            _numClassesForEqualArea = numClassesForEqualArea;
        }

        /// <summary>
        /// Double.CompareTo treats NaN as equal to NaN, so a NaN null value is matched here even
        /// though == would not match it.
        /// </summary>
        private bool isNull(double value)
        {
            return value.CompareTo(OriginalRasterStore.NullValue) == 0;
        }


        public event ClassificationUpdatedHandler ClassificationUpdatedEvent;

        /// <summary>
        /// Computes the class breaks for the current classification method and reclassifies the grid with them
        /// </summary>
        public void Classify()
        {
            // None, Custom and any method whose parameter is not positive all end with an empty
            // break list, which gives a single class.
            List<double> maxValueForClass = new List<double>();
            if (ClassificationMethod != ClassificationMethods.None)
                switch (ClassificationMethod)
                {
                    case ClassificationMethods.StdDev:
                        {
                            // Adds the mean and mean ± i standard deviations, with i stepping by
                            // IntervalForStdDev up to 2, then sorts them and drops any outside
                            // [Minimum, Maximum]. Example: mean 50, deviation 10, interval 1,
                            // minimum 35 and maximum 90 give 30, 40, 50, 60, 70, then 40, 50, 60,
                            // 70, so five classes.
                            if (IntervalForStdDev > 0)
                            {
                                for (double i = 0; i <= 2; i += IntervalForStdDev)
                                {
                                    if (i == 0)
                                    {
                                        maxValueForClass.Add(OriginalRasterStore.ZStatistics.Mean);
                                    }
                                    else
                                    {
                                        maxValueForClass.Add(OriginalRasterStore.ZStatistics.Mean + (i * OriginalRasterStore.ZStatistics.StandardDeviation));
                                        maxValueForClass.Add(OriginalRasterStore.ZStatistics.Mean - (i * OriginalRasterStore.ZStatistics.StandardDeviation));
                                    }
                                }
                                maxValueForClass.Sort();
                                // Removes from the end so that RemoveAt does not shift entries
                                // that are still unchecked.
                                for (int i = maxValueForClass.Count - 1; i >= 0; i--)
                                {
                                    if (maxValueForClass[i] < OriginalRasterStore.ZStatistics.Minimum || maxValueForClass[i] > OriginalRasterStore.ZStatistics.Maximum)
                                    {
                                        maxValueForClass.RemoveAt(i);
                                    }
                                }
                            }
                            break;
                        }
                    case ClassificationMethods.EqualInterval:
                        {
                            if (NumClassesForEqualInterval > 0)
                            {
                                // Splits Range into equal steps from Minimum, giving
                                // NumClassesForEqualInterval - 1 breaks. Example: minimum 0, range
                                // 100 and four classes give 25, 50 and 75.
                                double interval = OriginalRasterStore.ZStatistics.Range / NumClassesForEqualInterval;
                                for (int i = 1; i < NumClassesForEqualInterval; i++)
                                {
                                    maxValueForClass.Add(OriginalRasterStore.ZStatistics.Minimum + (i * interval));
                                }
                            }
                            break;
                        }
                    case ClassificationMethods.Jenks:
                        throw new NotImplementedException();
                    case ClassificationMethods.EqualArea:
                        if (NumClassesForEqualArea > 0)
                        {
                            // Breaks come from the sorted cell values so that the classes hold
                            // similar numbers of cells.
                            maxValueForClass = getEqualAreaMaxValues(NumClassesForEqualArea);
                        }
                        break;
                }
            // A freshly created list always passes the setter's reference check, so the grid is
            // reclassified even when the break values are unchanged.
            ClassBreaks = maxValueForClass;
        }

        public T OriginalRasterStore
        {
            get;
            set;
        }

        public double[,] OriginalRasterStoreGrid
        {
            get;
            set;
        }

        /// <summary>
        /// Every read builds a new store; nothing is cached.
        /// </summary>
        public T ClassifiedRasterStore
        {
            get
            {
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

                // Replaces the open first and last limits with the data minimum and maximum so the
                // midpoints below are finite. These entries are the shared ClassDetailsList items,
                // so the change stays visible afterwards.
                foreach (ClassDetails classDetails in ClassDetailsList)
                {
                    if (classDetails.ClassLowerLimit == double.NegativeInfinity)
                    {
                        classDetails.ClassLowerLimit = OriginalRasterStore.ZStatistics.Minimum;
                    }
                    if (classDetails.ClassUpperLimit == double.PositiveInfinity)
                    {
                        classDetails.ClassUpperLimit = OriginalRasterStore.ZStatistics.Maximum;
                    }
                }

                double[,] rasterGridToStore = new double[ZValueArrayClassified.GetLength(0), ZValueArrayClassified.GetLength(1)];
                int colCount = ZValueArrayClassified.GetLength(0);
                int rowCount = ZValueArrayClassified.GetLength(1);
                double nullValue = OriginalRasterStore.NullValue;
                double[,] originalGrid = OriginalRasterStore.GetGrid();

                for (int colIdx = 0; colIdx < colCount; colIdx++)
                {
                    for (int rowIdx = 0; rowIdx < rowCount; rowIdx++)
                    {
                        // Nulls are detected from the original grid, so the null marker stored in
                        // ZValueArrayClassified is never converted as a class index.
                        if (isNull(originalGrid[colIdx, rowIdx]))
                        {
                            rasterGridToStore[colIdx, rowIdx] = nullValue;
                        }
                        else
                        {
                            // The index grid holds whole numbers, so Convert.ToInt32 recovers the
                            // class index, which is mapped to its class midpoint. Example: limits
                            // 25 and 50 give 37.5.
                            rasterGridToStore[colIdx, rowIdx] = getValueOfClassIndex(Convert.ToInt32(ZValueArrayClassified[colIdx, rowIdx]));
                        }
                    }
                }
                newRasterStore.SetGrid(rasterGridToStore);
                return newRasterStore;
            }
        }

        /// <summary>
        /// Returns the midpoint of the first class with this index, or -1 when no class matches.
        /// </summary>
        private double getValueOfClassIndex(int index)
        {
            foreach (ClassDetails classDetails in ClassDetailsList)
            {
                if (classDetails.ClassIndex == index)
                {
                    return classDetails.ClassLowerLimit + ((classDetails.ClassUpperLimit - classDetails.ClassLowerLimit) / 2);
                }
            }
            return -1;
        }

        /// <summary>
        /// Collects and sorts the non-null values of OriginalRasterStoreGrid. With count = N /
        /// intervalCount, it records the value just before the point where the running total first
        /// exceeds count, 2·count and so on, and stops after intervalCount - 1 breaks. Example: ten
        /// values and four classes give count 2.5 and breaks at sorted positions 1, 4 and 6, so
        /// classes of 2, 3, 2 and 3 distinct values. Repeated values can make two breaks equal,
        /// leaving the later class with no cells.
        /// </summary>
        private List<double> getEqualAreaMaxValues(int intervalCount)
        {
            List<double> maxValues = new List<double>();
            List<double> zValuesAsList = new List<double>();
            int colCount = OriginalRasterStore.ColumnCount;
            int rowCount = OriginalRasterStore.RowCount;

            for (int colIdx = 0; colIdx < colCount; colIdx++)
            {
                for (int rowIdx = 0; rowIdx < rowCount; rowIdx++)
                {
                    if (!isNull(OriginalRasterStoreGrid[colIdx, rowIdx]))
                    {
                        zValuesAsList.Add(OriginalRasterStoreGrid[colIdx, rowIdx]);
                    }
                }
            }
            zValuesAsList.Sort();

            double count = zValuesAsList.Count / (double)intervalCount;
            int currentIncrement = 0;
            int multiplier = 1;

            for (int i = 0; i < zValuesAsList.Count; i++)
            {
                currentIncrement++;
                // currentIncrement equals i + 1, the number of values seen so far. The i > 0 test
                // keeps index i - 1 valid.
                if (i > 0 && currentIncrement > count * multiplier)
                {
                    maxValues.Add(Convert.ToDouble(zValuesAsList[i - 1]));
                    multiplier++;
                    if (multiplier == intervalCount)
                    {
                        break;
                    }
                }
            }
            return maxValues;
        }

        /// <summary>
        /// ClassDetailsList must already hold one entry per class, because cells are counted into
        /// it; the ClassBreaks setter builds it first.
        /// </summary>
        private double[,] classifyZValueArray(List<double> maxValueForClass)
        {
            double[,] zValueArray = OriginalRasterStore.GetGrid();
            double[,] rasterGridClassified = new double[OriginalRasterStore.ColumnCount, OriginalRasterStore.RowCount];
            int colCount = rasterGridClassified.GetLength(0);
            int rowCount = rasterGridClassified.GetLength(1);
            double nullValue = OriginalRasterStore.NullValue;

            for (int rowIdx = 0; rowIdx < rowCount; rowIdx++)
            {
                for (int colIdx = 0; colIdx < colCount; colIdx++)
                {
                    if (isNull(zValueArray[colIdx, rowIdx]))
                    {
                        // Null cells keep the null value instead of a class index and add nothing
                        // to any class area.
                        rasterGridClassified[colIdx, rowIdx] = nullValue;
                        continue;
                    }

                    // A cell takes the first class whose break is at or above its value, and
                    // values above every break land in the last class, index
                    // maxValueForClass.Count. With breaks 25, 50, 75, the value 50 gets class 1
                    // and 80 gets class 3.
                    for (int cIdx = 0; cIdx < maxValueForClass.Count + 1; cIdx++)
                    {
                        if (cIdx == maxValueForClass.Count)
                        {
                            rasterGridClassified[colIdx, rowIdx] = cIdx;
                            ClassDetailsList[cIdx].ClassArea++;
                        }
                        else if (zValueArray[colIdx, rowIdx].CompareTo(maxValueForClass[cIdx]) <= 0)
                        {
                            rasterGridClassified[colIdx, rowIdx] = cIdx;
                            ClassDetailsList[cIdx].ClassArea++;
                            break;
                        }
                    }
                }
            }

            foreach (ClassDetails classDetails in ClassDetailsList)
            {
                // Converts cell counts to area as count × cell width × cell height / 10000,
                // rounded to one decimal. Example: 250 cells of 10 by 10 give 2.5.
                classDetails.ClassArea = Math.Round((classDetails.ClassArea * OriginalRasterStore.CellWidth * OriginalRasterStore.CellHeight) / 10000, 1);
            }

            // The entries' areas changed in place, and the setter that replaced ClassDetailsList
            // raises no notification of its own.
            onPropertyChanged("ClassDetailsList");
            return rasterGridClassified;
        }

        public ObservableCollection<ClassDetails> ClassDetailsList
        {
            get;
            set;
        }

        public ObservableCollection<double> ClassValuesList
        {
            get;
            set;
        }

        public double[,] ZValueArrayClassified
        {
            get;
            set;
        }

        public List<double> ClassBreaks
        {
            get
            {
                return _classBreaks;
            }
            set
            {
                // Only references are compared, so reassigning the same list after editing it does
                // nothing; a new list must be assigned.
                if (_classBreaks != value)
                {
                    _classBreaks = value;
                    ClassDetailsList = new ObservableCollection<ClassDetails>();
                    for (int cIdx = 0; cIdx < _classBreaks.Count + 1; cIdx++)
                    {
                        // Class cIdx runs from the previous break (exclusive) to its own break
                        // (inclusive), with the first class open below and the last open above.
                        // Example: breaks 25 and 50 give (−∞, 25], (25, 50] and (50, +∞).
                        // ClassValue and ClassArea start at zero.
                        ClassDetails classDetails = new ClassDetails(cIdx, 0, 0, cIdx == 0 ? double.NegativeInfinity : _classBreaks[cIdx - 1], cIdx == _classBreaks.Count ? double.PositiveInfinity : _classBreaks[cIdx]);
                        ClassDetailsList.Add(classDetails);
                    }

                    // This must come after the ClassDetailsList rebuild, because classification
                    // counts cells into those entries.
                    ZValueArrayClassified = classifyZValueArray(_classBreaks);
                    if (ClassificationUpdatedEvent != null)
                    {
                        ClassificationUpdatedEvent(this, new EventArgs());
                    }
                }
            }
        }

        public ClassificationMethods ClassificationMethod
        {
            get
            {
                return _classificationMethod;
            }
            set
            {
                if (_classificationMethod != value)
                {
                    _classificationMethod = value;

                    // Switching to Custom keeps the current breaks. Any other method recomputes
                    // them right away.
                    if (_classificationMethod != ClassificationMethods.Custom)
                    {
                        Classify();
                    }
                    // The notification comes after Classify, so handlers see breaks that already
                    // match the new method.
                    onPropertyChanged("ClassificationMethod");
                }
            }
        }

        public double IntervalForStdDev
        {
            get
            {
                return _intervalForStdDev;
            }
            set
            {
                // Reclassifies before notifying, so listeners see results that match the new
                // value.
                if (_intervalForStdDev != value)
                {
                    _intervalForStdDev = value;
                    Classify();
                    onPropertyChanged("IntervalForStdDev");
                }
            }
        }

        public int NumClassesForEqualInterval
        {
            get
            {
                return _numClassesForEqualInterval;
            }
            set
            {
                if (_numClassesForEqualInterval != value)
                {
                    _numClassesForEqualInterval = value;
                    Classify();
                    onPropertyChanged("NumClassesForEqualInterval");
                }
            }
        }

        public int NumClassesForEqualArea
        {
            get
            {
                return _numClassesForEqualArea;
            }
            set
            {
                if (_numClassesForEqualArea != value)
                {
                    _numClassesForEqualArea = value;
                    Classify();
                    onPropertyChanged("NumClassesForEqualArea");
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the caller's name, or the name passed in, followed by each
        /// extra name in propNames.
        /// </summary>
        private void onPropertyChanged([CallerMemberName]string propName = null,
                                 params string[] propNames)
        {
            var propList = new[] { propName }.Concat(propNames);
            foreach (var prop in propList)
                PropertyChanged?.Invoke(this,
                              new PropertyChangedEventArgs(prop));
        }

        public delegate void ClassificationUpdatedHandler(object sender, EventArgs e);
    }


    /// <summary>
    /// Per-class record of index, value, area and value limits, filled in by GridClassifier.
    /// </summary>
    public class ClassDetails
    {
        public ClassDetails(int classIndex, double classValue, double classArea, double classLowerLimit, double classUpperLimit)
        {
            this.ClassIndex = classIndex;
            this.ClassValue = classValue;
            this.ClassArea = classArea;
            this.ClassLowerLimit = classLowerLimit;
            this.ClassUpperLimit = classUpperLimit;
        }

        public int ClassIndex { get; set; }

        public double ClassValue { get; set; }
        public double ClassArea { get; set; }

        public double ClassLowerLimit { get; set; }
        public double ClassUpperLimit { get; set; }

        /// <summary>
        /// The ClassBreaks setter creates every entry with ClassValue 0, so this stays 0 unless a
        /// caller assigns a value.
        /// </summary>
        public double ClassTotalValue { get { return Math.Round(ClassArea * ClassValue, 1); } }
    }
}
