using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using MapLib.Design_Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ControlOverlays.SurfaceSweepTool
{
    /// <summary>
    /// Normally coherence with WPF property binding requires classes to inherit <see cref="DependencyObject"/> (and thus <see cref="NotifyPropertyChanged"/>) and to use
    /// <see cref="DependencyObject.SetValue(DependencyProperty, object)"/> as this causes the bound property to be updated, both ways. Unfortunately, the DependencyProperty
    /// base prevents the class from being directly deserializable with a normal JSON.NET, thus this wrapper class adds directly deserializable functionality back in.
    /// </summary>
    public class SweepLineExtended : SweepLine
    {
        internal Throttle UpdateThrottle;
        private DrainLine _longitudinalDesign;
        private SweepProfileWithDrainByNumbers? _selectedSweepProfile;

        // Settings needed for calculations
        private Func<RasterStoreFast?>? _getWorkingRaster;
        private Func<RasterStoreFast?>? _getSelectedSurfaceRaster;
        private string? _statsSansPoints;
        private IEnumerable<DrainsPointStatsLine>? _statsForPoints;
        private bool _interpolatePoints;
        private double _interpolationDistance = 50;
        private bool _isDeserializing = false;

        // Settings 
        private SweepSurfaceStatsFormat _statsFormat = SweepSurfaceStatsFormat.HumanReadable;

        public SweepLineExtended() : base(null)
        {
            // Repeated kicks within 50 are collapsed into one design update, which receives a
            // cancellation token so a newer kick can stop an update already running.
            UpdateThrottle = new Throttle(50, updateLongitudinalBasedOnDesign);
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Points))
                {
                    // Only a user edit pushes the sweep points into the design line; when the
                    // change came from updateLongitudinalBasedOnDesign, the design line already
                    // holds the points and must keep the extra points added during recalculation.
                    if (!_programmaticallyUpdatedSweepPoints)
                    {
                        // The design points define the longitudinal line; they are tagged so they can be told apart from points added during recalculation
                        LongitudinalDesign.Points = Points.Select(p => new XYZPoint(p.X, p.Y, p.Z) { Tag = true }).ToObservable();
                        UpdateThrottle.Kick();
                    }

                    // Remove any duplicate points
                    List<Point3D> data = Points.Distinct().ToList();
                    // Assigning Points raises this handler again; on that second pass the list is
                    // already distinct, so the recursion stops after one level.
                    if (!Points.CountIs(data.Count)) Points = data;

                    // Cleared after the duplicate check so the flag covers only the one assignment
                    // it was set for.
                    _programmaticallyUpdatedSweepPoints = false;
                    onPropertyChanged(nameof(SelectedLineLength));
                }
            };
            PropertyChanging += (string propertyName, object? oldVal, object? newVal) =>
            {
                if (propertyName == nameof(LongitudinalDesign))
                {
                    // Moving the handler from the old line to the new one keeps only the current
                    // LongitudinalDesign able to trigger updates.
                    if (oldVal is DrainLine drainLine) drainLine.PropertyChanged -= longitudinalDesign_PropertyChanged;
                    if (newVal is DrainLine drainLine1) drainLine1.PropertyChanged += longitudinalDesign_PropertyChanged;
                }
            };
            Profiles.CollectionChanged += (s, e) =>
            {
                this.onPropertyChanged(nameof(IsSelectedProfileLast));
            };


            // Default Value
            LongitudinalDesign = new DrainLine { CreateMethod = DrainCreateMethod.Manual };
        }

        private void longitudinalDesign_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Changes to Points and DrainProfile are left out, because the update itself writes
            // them and would otherwise keep retriggering.
            if (e.PropertyName != nameof(DrainLine.Points) && e.PropertyName != nameof(DrainLine.DrainProfile)) UpdateThrottle.Kick();
        }

        [JsonIgnore]
        public bool IsSelectedProfileLast => SelectedSweepProfile == Profiles.LastOrDefault();

        /// <summary>
        /// The drain line, shaping the profile and defining the final surface.
        /// </summary>
        public DrainLine LongitudinalDesign
        {
            get => _longitudinalDesign;
            set => setValue(ref _longitudinalDesign, value);
        }

        [JsonIgnore]
        public double SelectedLineLength => Points.LengthOfPolyline();
        
        [JsonIgnore]
        public SweepProfileWithDrainByNumbers? SelectedSweepProfile
        {
            // The getter falls back to the first profile when the stored selection is null or no
            // longer in Profiles, and it stores that fallback through the setter, which raises
            // change notifications.
            get => (_selectedSweepProfile is not null && Profiles.Contains(_selectedSweepProfile)) ? _selectedSweepProfile : SelectedSweepProfile = (SweepProfileWithDrainByNumbers?)Profiles.FirstOrDefault();
            set => setValue(ref _selectedSweepProfile, value, dependents: new[] { nameof(IsSelectedProfileLast) });
        }

        [JsonIgnore]
        internal Func<RasterStoreFast?>? GetWorkingRaster
        {
            get => _getWorkingRaster;
            set
            {
                // The raster sources feed the recalculation, so replacing one schedules a new
                // update.
                UpdateThrottle.Kick();
                _getWorkingRaster = value;
            }
        }

        [JsonIgnore]
        internal Func<RasterStoreFast?>? GetSelectedSurfaceRaster
        {
            get => _getSelectedSurfaceRaster;
            set
            {
                UpdateThrottle.Kick();
                _getSelectedSurfaceRaster = value;
            }
        }

        [JsonIgnore]
        /// <summary>
        /// Stats in a string format where the stats can vary between rows
        /// </summary>
        internal string? StatsSansPoints
        {
            get => _statsSansPoints;
            set => setValue(ref _statsSansPoints, value, dependents: new[] { nameof(Stats) });
        }

        [JsonIgnore]
        public IEnumerable<DrainsPointStatsLine>? StatsForPoints
        {
            get => _statsForPoints;
            set => setValue(ref _statsForPoints, value, dependents: new[] { nameof(Stats) });
        }


        [JsonIgnore]
        public string? Stats => StatsSansPoints + "\n" + DrainsPointStatsLine.ConvertToString(StatsForPoints, StatsFormat);

        /// <summary>
        /// Set when <see cref="Points"/> is updated from the longitudinal design rather than by the user
        /// </summary>
        private bool _programmaticallyUpdatedSweepPoints { get; set; }

        [JsonIgnore]
        public bool InterpolatePointsForStats
        {
            get => _interpolatePoints;
            set => setValue(ref _interpolatePoints, value, dependents: new[] { nameof(Stats) });
        }

        [JsonIgnore]
        public double InterpolationDistanceForStats
        {
            get => _interpolationDistance;
            set => setValue(ref _interpolationDistance, value, dependents: new[] { nameof(Stats) });
        }


        /// <inheritdoc cref="SweepSurfaceStatsFormat"/>
        public SweepSurfaceStatsFormat StatsFormat
        {
            get => _statsFormat;
            set => setValue(ref _statsFormat, value, dependents: new[] { nameof(Stats) });
        }

        /// <remarks>This is not all the computed points (only ones transferred from <see cref="Points"/>, not the depth denoted points not reflected in the points. For that, see <see cref="SurfaceSweepToolExtended.CombinedSurfaceDepthPoints"/> </remarks>
        [JsonIgnore] //Json ignore in case it is used in a window where people forgot to set the JsonIgnore.
        public ReadOnlyCollection<Point3D> ComputedPoints
        {
            get
            {
                // Outside Manual mode, the Z of each design point is taken from the
                // profile Y at the same index, so DrainProfile must have at least as many entries
                // as LongitudinalDesign.Points.
                if (LongitudinalDesign.CreateMethod != DrainCreateMethod.Manual && LongitudinalDesign?.DrainProfile != null)
                {
                    return LongitudinalDesign.Points.Select((point, i) => new Point3D(point.X, point.Y, LongitudinalDesign.DrainProfile![i].Y)).ToList().AsReadOnly();
                }
                else
                {
                    return Points.ToList().AsReadOnly();
                }
            }
        }


        private void updateLongitudinalBasedOnDesign(CancellationToken cancellationToken)
        {
            // Fewer than two points gives no line, and a null Points list also returns here.
            if (Points?.CountIsGreaterOrEqualTo(2) != true) return; //We have no line to draw.
            try
            {
                // Elevations come from the recalculated profile only when the design is not
                // Manual and both rasters are available; otherwise the sweep points keep
                // their Z values.
                if (LongitudinalDesign.CreateMethod != DrainCreateMethod.Manual && GetWorkingRaster?.Invoke() != null && GetSelectedSurfaceRaster?.Invoke() != null)
                {
                    // The design line must hold at least as many points as the sweep line,
                    // otherwise the sweep points cannot all be matched to a profile elevation.
                    if (LongitudinalDesign.Points.CountIsGreaterOrEqualTo(Points.Count()))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Recalculation keeps the existing design points (only the added points
                        // are tagged false), so the Tag markers set in the Points handler are
                        // still there for the matching loop below.
                        LongitudinalDesign.RecalculateDrainProfileFromSettings(GetWorkingRaster!(), GetSelectedSurfaceRaster!(), MeasurementSettings.Instance.LengthType, backupName: Name, cancellationToken: cancellationToken);
                        int i = 0;
                        var pointsDesignArray = Points.ToArray();
                        bool changed = false;
                        for (int j = 0; j < pointsDesignArray.Length; j++)
                        {
                            var groove = pointsDesignArray[j];
                            // Skip points added during recalculation; the tagged points are the design points
                            while (LongitudinalDesign.Points.ElementAtOrDefault(i) is XYZPoint candidate && candidate.Tag as bool? != true) i++;
                            // If the design line runs out of tagged points before every sweep
                            // point is matched, the update stops with no change to Points.
                            if (LongitudinalDesign.Points.ElementAtOrDefault(i) is var point && point is null) return;
                            Point posOnLongitudinal = LongitudinalDesign.DrainProfile![i];
                            // Point3D is a struct, so groove is a copy; it has to be written back
                            // into the array for the new Z to take effect.
                            if (groove.Z != posOnLongitudinal.Y) { changed = true; groove.Z = posOnLongitudinal.Y; pointsDesignArray[j] = groove; }
                            i++;
                        }
                        if (changed)
                        {
                            // Set before assigning Points so the Points change handler does not
                            // rebuild LongitudinalDesign.Points from these recalculated elevations
                            // and start another throttled update.
                            _programmaticallyUpdatedSweepPoints = true;
                            Points = pointsDesignArray;
                        }
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Telemetry.TrackException(ex);
                return;
            }
            catch (ArgumentOutOfRangeException)
            {

            }
        }

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            if (LongitudinalDesign?.Points != null)
            {
                // The bank polygon is dropped before writing to keep the output small.
                LongitudinalDesign.BankBottomPolygon = null; //this will be recalced on deserialization. It's big.
            }
        }
        [OnSerialized]
        internal void OnSerializedMethod(StreamingContext context)
        {
        }
        [OnDeserializing]
        internal void OnDeserializingMethod(StreamingContext context)
        {
            _isDeserializing = true;
        }
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Points set by the deserializer do not pass through the user-edit path, so raising
            // the event here rebuilds the design line from them.
            if (Points != null) onPropertyChanged(nameof(Points)); //informs the design line that points changed when this is deserialized
            // A profile with fewer than two nodes is removed.
            Profiles.RemoveAll(Profiles.Where(p => p.Nodes.CountIsLesserThan(2)));

            for (int i = 0; i < Profiles.Count; i++)
            {
                // Deserialized profiles may be plain SweepProfile instances; each one is cloned
                // into the derived type so SelectedSweepProfile can cast it.
                var profile = Profiles.ToList()[i];
                if (profile is not SweepProfileWithDrainByNumbers)
                    Profiles[i] = profile.Clone<SweepProfileWithDrainByNumbers>();
            }

            if (!Profiles.Any())
            {
                // With no valid profile left, a default profile with two nodes is added so a
                // selection always exists.
                Profiles.Add(new SweepProfileWithDrainByNumbers(new[] { new Point(-2.5, -1), new Point(2.5, -1) }));
            }

            _isDeserializing = false;
        }
    }

    public struct DrainsPointStatsLine
    {
        public string? Name;
        public double Distance;
        public Point LonLatPoint;
        public double? ElevationSource;
        public double? ElevationDesignDesired; 
        public double? ElevationDesignActual;
        /// <summary>
        /// Null when either elevation is null; positive means the applied design sits above the
        /// source surface.
        /// </summary>
        public double? ElevationDifference => ElevationDesignActual - ElevationSource;
        public CutFill CutFill;
        public double CompactionRatio;


        public static readonly string[] TitleRow = { "Name", "Dist.", "Elevation", "Design", "Design As Applied", "Diff.", "Cut Vol.", "Fill Vol.", "Imbalance", "Longitude", "Latitude" };

        /// <summary>
        /// Elevations that are null, meaning off the surface, print as "Off surface" and are never
        /// shown as zero.
        /// </summary>
        public string[] ToStringArray(NumberFormatInfo? format = null) => new string[]{
                Name??"",
                Distance.Meters2ChosenLengthUnits().ToString("N2", format),
                ElevationSource?.Meters2ChosenLengthUnits().ToString("N3",format)??"Off surface",
                ElevationDesignDesired?.Meters2ChosenLengthUnits().ToString("N3", format)??"Off surface",
                ElevationDesignActual?.Meters2ChosenLengthUnits().ToString("N3", format)??"Off surface",
                ElevationSource.HasValue && ElevationDesignActual.HasValue ? (ElevationDifference!.Value.Meters2ChosenLengthUnits().ToString("N3", format)) : "Off surface",
                ((double)CutFill.Cut).CubicMeters2ChosenVolumeUnits().ToString("N2", format),
                ((double)CutFill.Fill).CubicMeters2ChosenVolumeUnits().ToString("N2", format),
                CutFill.TotalWithCompaction(CompactionRatio).CubicMeters2ChosenVolumeUnits().ToString("N2", format),
                LonLatPoint.X.ToString("F7", format),
                LonLatPoint.Y.ToString("F7", format)
            };

        public static string ConvertToString(IEnumerable<DrainsPointStatsLine>? data, SweepSurfaceStatsFormat format)
        {

            NumberFormatInfo? nfi = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat;
            if (format == SweepSurfaceStatsFormat.Comma)
            {
                // Comma output uses the invariant culture with no group separator, so neither a
                // decimal comma nor a thousands separator can be read as a column break.
                nfi = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                nfi.NumberGroupSeparator = "";
            }

            // The check happens after the culture choice but before any header is built, so empty
            // or null data returns an empty string with no title row.
            if (data is null || !data.Any()) return ""; //Hide the headers if there are none - we might have no data because none of the design points had a match on the surface

            string[][] linesAsStrings = new[] { TitleRow }.Concat(data.Select(d => d.ToStringArray(nfi)).ToArray()).ToArray();
            if (format == SweepSurfaceStatsFormat.HumanReadable)
            {
                // Each column is padded to its longest cell plus one, the title included; for
                // example, if the longest "Dist." cell is "1,234.56" (8 characters), that column
                // becomes 9 wide.
                var padding = TitleRow.Select((t, index) => linesAsStrings.Max(p => p[index].Length + 1)).ToArray();

                for (int i = 0; i < linesAsStrings.Length; i++)
                {
                    linesAsStrings[i] = linesAsStrings[i].Select((text, index) => text.PadRight(padding[index])).ToArray();
                }
            }
            // HumanReadable and Tab both use tab separators; HumanReadable additionally pads its
            // columns.
            string joinString = format == SweepSurfaceStatsFormat.HumanReadable ? "\t" :
                                format == SweepSurfaceStatsFormat.Tab ? "\t" :
                                ",";
            return $"Points (in {MeasurementSettings.Instance.LengthType.Description()}, volumes in {MeasurementSettings.Instance.SolidVolumeType.Description()} and include all dirt moved up to next point)\n" +
                   string.Join("\n", linesAsStrings.Select(p => string.Join(joinString, p)));
        }
    }
}
