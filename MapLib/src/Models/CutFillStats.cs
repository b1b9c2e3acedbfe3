/*
 * Sums a cut/fill raster: cells below zero count as cut, cells above zero as fill, and cells equal
 * to the raster's null value are ignored. Areas add the cell area, and volumes add the cell area
 * times the value, so cut volumes are negative. The fudged totals leave out cells within
 * ZeroCutFillRange of zero. Results for several rasters combine through operator +, and equality
 * compares all eleven values exactly.
 */
using CommonLib;
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;

namespace MapLib.Models
{
    public class CutFillStats : NotifyPropertyChanged, IEquatable<CutFillStats>
    {
        private double _area;
        private double _areaOfCut;
        private double _maxCut;
        private double _areaOfFill;
        private double _maxFill;
        private double _volumeOfCut;
        private double _volumeOfFill;
        /// <summary>
        /// Fudged fields hold totals taken only over cells beyond the zero range.
        /// </summary>
        private double _areaOfFillFudged;
        private double _volumeOfCutFudged;
        private double _areaOfCutFudged;
        private double _volumeOfFillFudged;

        /// <summary>
        /// Throws ArgumentNullException for a null raster; CalcCutFillStats checks for null before
        /// calling.
        /// </summary>
        public static CutFillStats Calculate(RasterStoreFast cutFillRaster)
        {
            if (cutFillRaster == null)
            {
                throw new ArgumentNullException("cutFillRaster", NGettext.Wpf.Translation._("Cannot calculate cut/fill statistics for a null surface."));
            }

            // ZeroCutFillRange is optional; when it is absent, the fudged filtering is switched
            // off.
            double? rangeZeroCut = cutFillRaster.ZeroCutFillRange;
            double totalVolumeOfCut = 0.0;
            double totalAreaOfCut = 0.0;
            double totalVolumeOfFill = 0.0;
            double totalAreaOfFill = 0.0;
            double totalVolumeOfFillFudged = 0.0;
            double totalAreaOfFillFudged = 0.0;
            double totalVolumeOfCutFudged = 0.0;
            double totalAreaOfCutFudged = 0.0;
            double totalArea = 0.0;
            double cellArea = cutFillRaster.CellArea;
            double nullValue = cutFillRaster.NullValue;
            double adjustFor3d = 1;
            // MaxFill is the raster's highest value, floored at 0: a maximum of -2 gives 0.
            double maxFill = cutFillRaster.ZStatistics.Maximum * adjustFor3d;
            if (maxFill < 0)
            {
                maxFill = 0;
            }
            // MaxCut is the deepest cut as a positive number: a minimum of -3.5 gives 3.5, and a
            // minimum of 1.2 gives 0.
            double maxCut = cutFillRaster.ZStatistics.Minimum * adjustFor3d;
            if (maxCut > 0)
            {
                maxCut = 0;
            }
            else
            {
                maxCut = -1 * maxCut;
            }

            double[,] grid = cutFillRaster.Grid;
            // Dimension 0 is walked as columns and dimension 1 as rows, indexed [x, y].
            int columnCount = grid.GetLength(0);
            int rowCount = grid.GetLength(1);
            for (int x = 0; x < columnCount; x++)
            {
                for (int y = 0; y < rowCount; y++)
                {
                    // Null cells are matched by exact equality and left out of every total,
                    // including Area.
                    if (grid[x, y] != nullValue)
                    {
                        totalArea += cellArea;
                        var value = grid[x, y];
                        // Cells of exactly zero add to Area only.
                        if (value < 0)
                        {
                            totalAreaOfCut += cellArea;
                            // The value is negative here, so a cell of area 4 at -0.5 adds -2 to
                            // the cut volume.
                            totalVolumeOfCut += cellArea * value * adjustFor3d;
                            if (rangeZeroCut.HasValue)
                            {
                                // With a range of 0.1, a cell at -0.05 counts as cut but not as
                                // fudged cut; a cell at -0.2 counts as both.
                                if (value < -rangeZeroCut)
                                {
                                    totalAreaOfCutFudged += cellArea;
                                    totalVolumeOfCutFudged += cellArea * value * adjustFor3d;
                                }
                            }
                        }
                        else if (value > 0)
                        {
                            totalAreaOfFill += cellArea;
                            totalVolumeOfFill += cellArea * value * adjustFor3d;
                            if (rangeZeroCut.HasValue)
                            {
                                // This mirrors the cut test: only values above the range count
                                // toward the fudged fill.
                                if (value > rangeZeroCut)
                                {
                                    totalAreaOfFillFudged += cellArea;
                                    totalVolumeOfFillFudged += cellArea * value * adjustFor3d;
                                }
                            }
                        }
                    }
                }
            }

            // Without a zero range, the fudged properties repeat the plain totals, so callers can
            // read them either way.
            return new CutFillStats
            {
                Area = totalArea,
                AreaOfCut = totalAreaOfCut,
                AreaOfFill = totalAreaOfFill,
                AreaOfCutFudged = rangeZeroCut.HasValue ? totalAreaOfCutFudged : totalAreaOfCut,
                AreaOfFillFudged = rangeZeroCut.HasValue ? totalAreaOfFillFudged : totalAreaOfFill,
                MaxCut = maxCut,
                MaxFill = maxFill,
                VolumeOfCut = totalVolumeOfCut,
                VolumeOfFill = totalVolumeOfFill,
                VolumeOfCutFudged = rangeZeroCut.HasValue ? totalVolumeOfCutFudged : totalVolumeOfCut,
                VolumeOfFillFudged = rangeZeroCut.HasValue ? totalVolumeOfFillFudged : totalVolumeOfFill
            };
        }

        /// <summary>
        /// Adds up Calculate over each raster. Null entries are reported through Telemetry instead
        /// of throwing, and an empty list gives all-zero stats.
        /// </summary>
        public static CutFillStats CalcCutFillStats(List<RasterStoreFast> cutFillRasters)
        {
            CutFillStats cutFillStats = new CutFillStats();
            foreach (RasterStoreFast cutFillRaster in cutFillRasters)
            {
                if (cutFillRaster != null)
                {
                    cutFillStats += Calculate(cutFillRaster);
                }
                else
                {
                    Telemetry.TrackException(new NullReferenceException("Want to calculate cut/fill stats for null raster in list of rasters."));
                }
            }
            return cutFillStats;
        }

        public double Area
        {
            get => _area;
            set => setValue(ref _area, value);
        }

        public double AreaOfCut
        {
            get => _areaOfCut;
            set => setValue(ref _areaOfCut, value);
        }

        public double AreaOfCutFudged
        {
            get => _areaOfCutFudged;
            set => setValue(ref _areaOfCutFudged, value);
        }

        public double MaxCut
        {
            get => _maxCut;
            set => setValue(ref _maxCut, value);
        }

        public double AreaOfFill
        {
            get => _areaOfFill;
            set => setValue(ref _areaOfFill, value);
        }

        public double MaxFill
        {
            get => _maxFill;
            set => setValue(ref _maxFill, value);
        }

        public double AreaOfFillFudged
        {
            get => _areaOfFillFudged;
            set => setValue(ref _areaOfFillFudged, value);
        }

        public double VolumeOfCut
        {
            get => _volumeOfCut;
            set => setValue(ref _volumeOfCut, value);
        }

        public double VolumeOfCutFudged
        {
            get => _volumeOfCutFudged;
            set => setValue(ref _volumeOfCutFudged, value);
        }

        public double VolumeOfFill
        {
            get => _volumeOfFill;
            set => setValue(ref _volumeOfFill, value);
        }

        public double VolumeOfFillFudged
        {
            get => _volumeOfFillFudged;
            set => setValue(ref _volumeOfFillFudged, value);
        }

        /// <summary>
        /// Cut volume is negative, so this is fill minus the size of the cut: a cut of -30 and a
        /// fill of 50 give 20.
        /// </summary>
        public double ImportVolume => VolumeOfCut + VolumeOfFill;

        /// <summary>
        /// Areas and volumes add, while MaxCut and MaxFill take the larger of the two.
        /// </summary>
        public static CutFillStats operator +(CutFillStats c1, CutFillStats c2)
        {
            return new CutFillStats
            {
                Area = c1.Area + c2.Area,
                AreaOfCut = c1.AreaOfCut + c2.AreaOfCut,
                AreaOfCutFudged = c1.AreaOfCutFudged + c2.AreaOfCutFudged,
                MaxCut = Math.Max(c1.MaxCut, c2.MaxCut),
                AreaOfFill = c1.AreaOfFill + c2.AreaOfFill,
                AreaOfFillFudged = c1.AreaOfFillFudged + c2.AreaOfFillFudged,
                MaxFill = Math.Max(c1.MaxFill, c2.MaxFill),
                VolumeOfCut = c1.VolumeOfCut + c2.VolumeOfCut,
                VolumeOfCutFudged = c1.VolumeOfCutFudged + c2.VolumeOfCutFudged,
                VolumeOfFill = c1.VolumeOfFill + c2.VolumeOfFill,
                VolumeOfFillFudged = c1.VolumeOfFillFudged + c2.VolumeOfFillFudged
            };
        }

        /// <summary>
        /// Every value is subtracted, the maxima included, so the result holds the difference of
        /// the two maxima rather than a maximum.
        /// </summary>
        public static CutFillStats operator -(CutFillStats c1, CutFillStats c2)
        {
            return new CutFillStats
            {
                Area = c1.Area - c2.Area,
                AreaOfCut = c1.AreaOfCut - c2.AreaOfCut,
                AreaOfCutFudged = c1.AreaOfCutFudged - c2.AreaOfCutFudged,
                MaxCut = c1.MaxCut - c2.MaxCut,
                AreaOfFill = c1.AreaOfFill - c2.AreaOfFill,
                AreaOfFillFudged = c1.AreaOfFillFudged - c2.AreaOfFillFudged,
                MaxFill = c1.MaxFill - c2.MaxFill,
                VolumeOfCut = c1.VolumeOfCut - c2.VolumeOfCut,
                VolumeOfCutFudged = c1.VolumeOfCutFudged - c2.VolumeOfCutFudged,
                VolumeOfFill = c1.VolumeOfFill - c2.VolumeOfFill,
                VolumeOfFillFudged = c1.VolumeOfFillFudged - c2.VolumeOfFillFudged

            };
        }

        /// <summary>
        /// EqualityComparer.Default handles nulls itself: two nulls are equal and one null is not;
        /// otherwise Equals(CutFillStats) decides.
        /// </summary>
        public static bool operator ==(CutFillStats left, CutFillStats right)
        {
            return EqualityComparer<CutFillStats>.Default.Equals(left, right);
        }

        public static bool operator !=(CutFillStats left, CutFillStats right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CutFillStats);
        }

        /// <summary>
        /// The null check goes through the overloaded != and so through EqualityComparer, which
        /// returns false for null without calling back here. Values are compared exactly, so a NaN
        /// makes an instance unequal to itself.
        /// </summary>
        public bool Equals(CutFillStats other)
        {
            return other != null &&
                   Area == other.Area &&
                   AreaOfCut == other.AreaOfCut &&
                   AreaOfCutFudged == other.AreaOfCutFudged &&
                   MaxCut == other.MaxCut &&
                   AreaOfFill == other.AreaOfFill &&
                   MaxFill == other.MaxFill &&
                   AreaOfFillFudged == other.AreaOfFillFudged &&
                   VolumeOfCut == other.VolumeOfCut &&
                   VolumeOfCutFudged == other.VolumeOfCutFudged &&
                   VolumeOfFill == other.VolumeOfFill &&
                   VolumeOfFillFudged == other.VolumeOfFillFudged;
        }

        /// <summary>
        /// Mixes the same eleven values that Equals compares, so equal instances get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = -175272913;
            hashCode = hashCode * -1521134295 + Area.GetHashCode();
            hashCode = hashCode * -1521134295 + AreaOfCut.GetHashCode();
            hashCode = hashCode * -1521134295 + AreaOfCutFudged.GetHashCode();
            hashCode = hashCode * -1521134295 + MaxCut.GetHashCode();
            hashCode = hashCode * -1521134295 + AreaOfFill.GetHashCode();
            hashCode = hashCode * -1521134295 + MaxFill.GetHashCode();
            hashCode = hashCode * -1521134295 + AreaOfFillFudged.GetHashCode();
            hashCode = hashCode * -1521134295 + VolumeOfCut.GetHashCode();
            hashCode = hashCode * -1521134295 + VolumeOfCutFudged.GetHashCode();
            hashCode = hashCode * -1521134295 + VolumeOfFill.GetHashCode();
            hashCode = hashCode * -1521134295 + VolumeOfFillFudged.GetHashCode();
            return hashCode;
        }
    }
}
