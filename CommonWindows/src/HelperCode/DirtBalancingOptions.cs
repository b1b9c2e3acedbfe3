using CommonLib.HelperCode;
using MapLib;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace CommonWindows.HelperCode;

/// <summary>
/// Store various user options for dirt balancing.
/// </summary>
public class DirtBalancingOptions : NotifyPropertyChanged
{
    /// <summary>
    /// Defaults for the visibility and enable flags; the constructor overwrites ShowNoneBalancing
    /// and VerticalShiftEnabled afterwards.
    /// </summary>
    bool _showNoneBalancing = true;
    bool _showVerticalShift = true;
    bool _verticalShiftEnabled = true;
    bool _noneBalancingEnabled = true;
    bool _compactionShown = true;
    /// <summary>
    /// Default floor shift; it only takes effect while IsDepthOffset is selected.
    /// </summary>
    double _depthOffset = -30;
    /// <summary>
    /// Identity ratio: a ratio of 1 leaves cut and fill volumes unchanged.
    /// </summary>
    double _compactionRatio = 1.0;

    /// <summary>
    /// Create an instance that starts with the compaction ratio selected and shows all modes.
    /// </summary>
    public DirtBalancingOptions() : this(DirtBalancing.Volumetric, true, true)
    {
    }

    /// <summary>
    /// Create an instance which can start with <paramref name="initialMode"/>,
    /// but which decides if certain modes should be shown with <paramref name="showNone"/> and <paramref name="enableShift"/>
    /// </summary>
    public DirtBalancingOptions(DirtBalancing initialMode, bool showNone = true, bool enableShift = true)
    {
        // Each mode is set through its property so that its exclusion rules run; a mode with no
        // case starts with nothing selected.
        switch (initialMode)
        {
            case DirtBalancing.DepthOffset:
                IsDepthOffset = true;
                break;
            case DirtBalancing.VerticalShift:
                IsVerticallyShifted = true;
                break;
            case DirtBalancing.Volumetric:
                IsCompactionRatioSelected = true;
                break;
            case DirtBalancing.CutsOnly:
                IsCutsOnly = true;
                break;
            default:
                break;
        }

        // Applied after the mode, so these flags never depend on the initial mode.
        ShowNoneBalancing = showNone;
        VerticalShiftEnabled = enableShift;
    }

    #region safekeeping booleans for 
    bool _isCutsOnly;
    bool _isVerticallyShifted;
    bool _isDepthOffset;
    bool _isCompactionRatioSelected;
    bool _isImporting;
    bool _isExporting;

    bool _showDepthOffset;
    bool _showCutsOnly;

    double _verticalShiftMeters;
    double _importCubicMeters;
    double _exportCubicMeters;
    bool _importExportCompacted;

    public bool IsCutsOnly
    {
        get => _isCutsOnly;
        set   
        {
            // ModeSummary is raised as a dependent because its text reads this flag.
            setValue(ref _isCutsOnly, value, nameof(IsCutsOnly), nameof(ModeSummary));
            //mutual exclusion
            if (value)
            {
                // Cuts only cannot be combined with import, export or compaction; the matching
                // setters turn this flag off again in return.
                IsImporting = false;
                IsExporting = false;
                IsCompactionRatioSelected = false;
            }
        }
    }

    public bool IsVerticallyShifted
    {
        get => _isVerticallyShifted;
        set
        {
            // Selecting a vertical shift deselects the volumetric modes. It does not deselect
            // depth offset here; ShowDepthOffset/ShowVerticalShift handle that pair.
            setValue(ref _isVerticallyShifted, value, nameof(IsVerticallyShifted), nameof(ModeSummary));
            //mutual exclusion
            if (value)
            {
                IsImporting = false;
                IsExporting = false;
                IsCompactionRatioSelected = false;
            }
        }
    }
    public bool IsDepthOffset
    {
        get => _isDepthOffset;
        set
        {
            // Depth offset is another vertical mode, so it clears the same volumetric flags as a
            // vertical shift.
            setValue(ref _isDepthOffset, value, nameof(IsDepthOffset), nameof(ModeSummary));
            //mutual exclusion
            if (value)
            {
                IsImporting = false;
                IsExporting = false;
                IsCompactionRatioSelected = false;
            }
        }
    }
    public bool IsCompactionRatioSelected
    {
        get => _isCompactionRatioSelected;
        set
        {
            //if everything is to be equal, depend only these! (not IsBalancing!)
            setValue(ref _isCompactionRatioSelected, value, nameof(IsCompactionRatioSelected), nameof(IsVolumetric), nameof(ModeSummary));
            
            //mutual exclusion
            if (value)
            {
                // Compaction clears every vertical mode, but it leaves import or export selected,
                // since those can run compacted.
                IsCutsOnly = false;
                IsDepthOffset = false;
                IsVerticallyShifted = false;
            }
            else
            {
                // Deselecting compaction while importing or exporting also turns off compacted
                // amounts, so the stored volume is no longer scaled by the ratio.
                if (IsImportingOrExporting)
                    //Instead of mutual exclusion, our desire is to TURN OFF COMPACTION WHEN USER TURNS THIS OFF!
                    ImportExportCompacted = false;
            }
        }
    }
    public bool IsImporting
    {
        get => _isImporting;
        set
        {
            //if everything is to be equal, depend only these! (not IsBalancing!)
            setValue(ref _isImporting, value, nameof(IsImporting), nameof(IsImportingOrExporting), nameof(IsVolumetric), nameof(ModeSummary));

            //mutual exclusion
            if (value)
            {
                // Import and export exclude each other, and both exclude the vertical modes.
                IsCutsOnly = false;
                IsDepthOffset = false;
                IsVerticallyShifted = false;
                IsExporting = false;
                // Compaction is kept when it was already on, and is switched on when amounts are
                // compacted; it is never turned off here.
                IsCompactionRatioSelected = IsCompactionRatioSelected || ImportExportCompacted;
            }
        }
    }
    public bool IsExporting
    {
        get => _isExporting;
        set
        {
            //if everything is to be equal, depend only these! (not IsBalancing!)
            setValue(ref _isExporting, value, nameof(IsExporting), nameof(IsImportingOrExporting), nameof(IsVolumetric), nameof(ModeSummary));

            //mutual exclusion
            if (value)
            {
                IsCutsOnly = false;
                IsDepthOffset = false;
                IsVerticallyShifted = false;
                IsImporting = false;
                // This mirrors IsImporting; keep the two setters in step.
                IsCompactionRatioSelected = IsCompactionRatioSelected || ImportExportCompacted;
            }
        }
    }
    #endregion

    [JsonIgnore]
    public bool AnythingSelected => IsCutsOnly || IsDepthOffset || IsVerticallyShifted || IsCompactionRatioSelected || IsImporting || IsExporting;
    [JsonIgnore]
    public bool NothingSelected => !AnythingSelected;

    /// <summary>
    /// Decide whether import and export clearly match.
    /// Set "true" to default to import, flip between them but never unset.
    /// </summary>
    [JsonIgnore]
    public bool IsImportingOrExporting
    {
        // This flag is derived only; it has no backing field of its own.
        get => IsImporting || IsExporting;
        set
        {
            // False clears both directions; true keeps the current direction and picks import only
            // when neither is set.
            if (!value)
            {
                IsImporting = false;
                IsExporting = false;
                return;
            }

            // The value check is redundant after the early return, but harmless.
            if (value && !IsImporting && !IsExporting)
            {
                IsImporting = true;
            }
        }
    }

    /// <summary>
    /// Do we need to make an internal spillion balance?
    /// </summary>
    [JsonIgnore]
    public bool IsVolumetric => IsCompactionRatioSelected || IsImportingOrExporting;


    [JsonIgnore]
    public string ModeSummary
    {
        get
        {
            var SB = new StringBuilder();

            // Local helper that joins parts of the summary. Example: "Ratio 1.10" plus "Importing
            // 5.00" gives "Ratio 1.10, importing 5.00". actualContent must not be empty, because
            // index 0 is read.
            void cont(string joiner, string actualContent)
            {
                if (SB.Length > 0)
                {
                    //existing content: add the joiner, then the content with a lowercased first letter
                    // remainder of actualContent is appended, too!
                    SB.Append(joiner)
                        .Append(char.ToLowerInvariant(actualContent[0]))
                        .Append(actualContent, 1, actualContent.Length - 1);
                }
                else
                {
                    //empty string - just append the content directly
                    SB.Append(actualContent);
                }
            }


            // Only one vertical or compaction label is shown, in this priority order.
            if (IsVerticallyShifted)
            {
                SB.Append("Shifted " + Units.FormatAsChosenLengthUnits(VerticalShiftMeters, "N3"));
            }
            else if (IsDepthOffset)
            {
                SB.Append("Floor shifted " + Units.FormatAsChosenLengthUnits(DepthOffset, "N3"));
            }
            else if (IsCompactionRatioSelected)
            {
                SB.Append($"Ratio {CompactionRatio:N2}");
            }

            // A zero volume is left out, so an import of 0 reads as "Off" when nothing else is on.
            if (IsImporting && ImportCubicMeters != 0)
            {
                cont(", ", "Importing " + Units.FormatAsChosenVolumeUnits(ImportCubicMeters, "N2"));
            }
            else if (IsExporting && ExportCubicMeters != 0)
            {
                cont(", ", "Exporting " + Units.FormatAsChosenVolumeUnits(ExportCubicMeters, "N2"));
            }

            if (IsCutsOnly)
            {
                // With nothing before it, this reads just "Cuts only".
                cont(" with ", "Cuts only");
            }

            // An empty builder means no mode contributed text.
            if (SB.Length == 0) SB.Append("Off");

            return SB.ToString();
        }
    }

    public bool ShowNoneBalancing
    {
        get => _showNoneBalancing;
        set => setValue(ref _showNoneBalancing, value);
    }
    public bool ShowVerticalShift
    {
        get => _showVerticalShift;
        set
        {
            // Vertical shift and depth offset are shown as radio buttons, so showing one hides the
            // other and deselects its mode.
            setValue(ref _showVerticalShift, value);

            //mutual exclusion for properties that are used in radiobuttons
            if (value)
            {
                ShowDepthOffset = false;
                IsDepthOffset = false;
            }
        }
    }

    public bool ShowDepthOffset
    {
        get => _showDepthOffset;
        set
        {
            setValue(ref _showDepthOffset, value);

            //mutual exclusion for properties that are used in radiobuttons
            if (value)
            {
                ShowVerticalShift = false;
                IsVerticallyShifted = false;
            }
        }
    }

    public bool VerticalShiftEnabled
    {
        get => _verticalShiftEnabled;
        set => setValue(ref _verticalShiftEnabled, value);
    }
    public bool NoneBalancingEnabled
    {
        get => _noneBalancingEnabled;
        set => setValue(ref _noneBalancingEnabled, value);
    }
    public bool ShowCutsOnly
    {
        get => _showCutsOnly;
        set => setValue(ref _showCutsOnly, value);
    }
    public bool CompactionShown
    {
        get => _compactionShown;
        set => setValue(ref _compactionShown, value);
    }


    public double VerticalShiftMeters
    {
        get => _verticalShiftMeters;
        // The summary prints this value, so it is raised as a dependent.
        set => setValue(ref _verticalShiftMeters, value, nameof(VerticalShiftMeters), nameof(ModeSummary));
    }
    [Cache(0)]
    public double DepthOffset
    {
        get => _depthOffset; set => setValue(ref _depthOffset, value, nameof(DepthOffset), nameof(ModeSummary));
    }
    /// <summary>
    /// Shows you the value that should be applied in a vertical balance;
    /// if no balance is on, result is null.
    /// </summary>
    [JsonIgnore]
    public double? VerticalShiftMetersEffective
    {
        get
        {
            // Vertical shift wins if both flags are somehow set.
            if (IsVerticallyShifted)
            {
                return VerticalShiftMeters;
            }
            else if (IsDepthOffset)
            {
                return DepthOffset;
            }
            return null;
        }
    }

    [Cache(1)]
    public double CompactionRatio
    {
        get => _compactionRatio;
        // Clamped to at least 0.01, so that dividing by the ratio is always defined. Example:
        // setting 0 stores 0.01.
        set => setValue(ref _compactionRatio, Math.Max(0.01, value), nameof(CompactionRatio), nameof(ModeSummary));
    }
    /// <summary>
    /// Shows you the value that should be applied for compaction ratio;
    /// if no balance is on, result is null.
    /// </summary>
    [JsonIgnore]
    public double? CompactionRatioEffective
    {
        get
        {
            if (IsCompactionRatioSelected)
                return CompactionRatio;
            return null;
            
        }
    }
    /// <summary>
    /// This is a "fake" property that's really just used as a parameter.
    /// One of IsImporting or IsExporting should be enabled,
    /// otherwise it would mean "no volumetric balance was selected."
    /// </summary>
    /// <seealso cref="ImportExportCubicMetersEffective"/>
    [JsonIgnore]
    public double? ImportExportCubicMetersEffective
    {
        get
        {
            //Importing takes the value as is, exporting inverts it
            double? raw;

            // Export is stored as a positive magnitude and returned negated. Example: exporting 50
            // gives -50.
            if (IsImporting) raw = ImportCubicMeters;
            else if (IsExporting) raw = -ExportCubicMeters;
            else raw = null;


            // A null raw value stays null through the division.
            if (!ImportExportCompacted)//do nothing, just give raw if not compacted
                return raw;
            else //undo the compaction applied when the amount was set
                return raw / CompactionRatio;
        }
        set
        {
            //set sets hypotheically uncompacted amounts when compacted
            if (ImportExportCompacted)
            {
                // Example: with a ratio of 1.2, setting 100 stores 120, and reading back gives 120
                // / 1.2 = 100.
                value *= CompactionRatio;
            }


            //if no ratio is given, turn off the ratio AND everything else
            if (value == null)
            {
                // A null clears both directions but leaves the stored volumes untouched.
                IsImporting = false;
                IsExporting = false;
                return;
            }

            //Always set the values before the bools to make sure (calculations) use the current value

            if (value >= 0)
            {
                // The amount is set before the flag, so listeners raised by the flag already see
                // the new amount.
                ImportCubicMeters = value.Value;
                IsImporting = true;
            }
            else //negative
            {
                //Export stores the magnitude; the sign is restored when reading
                ExportCubicMeters = -value.Value;
                IsExporting = true;
            }
        }
    }


    [Cache(0)]
    public double ImportCubicMeters
    {
        get => _importCubicMeters;
        set => setValue(ref _importCubicMeters, value, nameof(ImportCubicMeters), nameof(ModeSummary), nameof(ImportExportCubicMetersEffective));
    }
    [Cache(0)]
    public double ExportCubicMeters
    {
        get => _exportCubicMeters;
        set => setValue(ref _exportCubicMeters, value, nameof(ExportCubicMeters), nameof(ModeSummary), nameof(ImportExportCubicMetersEffective));
    }
    [Cache(true)]
    public bool ImportExportCompacted
    {
        get => _importExportCompacted;
        set
        {
            // ImportExportCubicMetersEffective depends on this flag, because it divides by the
            // ratio only while it is set.
            setValue(ref _importExportCompacted, value, nameof(ImportExportCompacted), nameof(ModeSummary), nameof(ImportExportCubicMetersEffective));

            //don't just make the thing active all over the place, but make it active in the compation set
            if (value && IsImportingOrExporting)
                IsCompactionRatioSelected = true;
        }
    }


    /// <summary>
    /// Meant for passing very basic information that makes managing all other properties easier.
    /// Copies only the numeric values and the compaction flag, not the selected modes.
    /// </summary>
    /// <param name="another"></param>
    public void CopyOnlyValuesTo(DirtBalancingOptions another)
    {
        // This also triggers the target's setter rules; for example, ImportExportCompacted may
        // select compaction on the target.
        another.CompactionRatio = CompactionRatio;
        another.ImportCubicMeters = ImportCubicMeters;
        another.ExportCubicMeters = ExportCubicMeters;
        another.VerticalShiftMeters = VerticalShiftMeters;
        another.ImportExportCompacted = ImportExportCompacted;
    }

    public void CopyTo(DirtBalancingOptions another)
    {
        // Order matters: each setter clears other flags, so later assignments can undo earlier
        // ones. For example, IsCompactionRatioSelected true turns off modes already copied.
        // IsImporting and IsExporting may then re-enable compaction.
        another.IsCutsOnly = IsCutsOnly;
        another.IsVerticallyShifted = IsVerticallyShifted;
        another.IsDepthOffset = IsDepthOffset;
        another.IsCompactionRatioSelected = IsCompactionRatioSelected;
        another.IsImporting = IsImporting;
        another.IsExporting = IsExporting;

        another.ImportExportCompacted = ImportExportCompacted;
        
        another.ShowNoneBalancing = ShowNoneBalancing;
        // ShowVerticalShift true clears IsDepthOffset on the target, so IsDepthOffset is copied
        // again at the end.
        another.ShowVerticalShift = ShowVerticalShift;
        another.VerticalShiftEnabled = VerticalShiftEnabled;
        another.NoneBalancingEnabled = NoneBalancingEnabled;
        another.ShowCutsOnly = ShowCutsOnly;
        another.CompactionShown = CompactionShown;

        another.VerticalShiftMeters = VerticalShiftMeters;
        another.CompactionRatio = CompactionRatio;
        another.ImportCubicMeters = ImportCubicMeters;
        another.ExportCubicMeters = ExportCubicMeters;
        another.DepthOffset = DepthOffset;
        // This is set after the values; when true, it hides vertical shift and clears
        // IsVerticallyShifted on the target.
        another.ShowDepthOffset = ShowDepthOffset;
        another.IsDepthOffset = IsDepthOffset;

    }


    /// <summary>
    /// Create a new hard copy. Keeps values but deports notifications and events
    /// </summary>
    /// <returns></returns>
    public DirtBalancingOptions Clone()
    {
        // The default constructor preselects compaction, and CopyTo then overwrites that choice.
        var ret = new DirtBalancingOptions();
        CopyTo(ret);
        return ret;
    }


    #region Perform balances


    /// <summary>
    /// Balance grid. Throws with error if grids are differently sized.
    /// To account for "null" squares requires altering both grids: I.e., the original grid should have null cells
    /// at positions with null datapoints in the other grid. The same difference operation
    /// is otherwise applied.
    /// </summary>
    /// <param name="original"></param>
    /// <param name="designGrid"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException">Grids are incompatible</exception>
    public double[,] BalanceGrid(SerializableGridLayer original, ref double[,] designGrid)
        => BalanceGrid(original.Grid, ref designGrid, original.NullValue, original.PixelSize);

    /// <summary>
    /// Balance grid. Throws with error if grids are differently sized.
    /// To account for "null" squares requires altering both grids: I.e., the original grid should have null cells
    /// at positions with null datapoints in the other grid. The same difference operation
    /// is otherwise applied.
    /// </summary>
    /// <param name="original"></param>
    /// <param name="designGrid"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException">Grids are incompatible</exception>
    public double[,] BalanceGrid(RasterStoreFast original, ref double[,] designGrid)
        => BalanceGrid(original.Grid, ref designGrid, original.NullValue, original.CellWidth);

    /// <summary>
    /// Balance grid. Throws with error if grids are differently sized.
    /// To account for "null" squares requires altering both grids: I.e., the original grid should have null cells
    /// at positions with null datapoints in the other grid. The same difference operation
    /// is otherwise applied.
    /// </summary>
    /// <param name="originalGrid"></param>
    /// <param name="designGrid"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException">Grids are incompatible</exception>
    public double[,] BalanceGrid(double[,] originalGrid, ref double[,] designGrid, double nullValue, double pixelSize)
    {
        if (!GridHelpers.AreGridsSameSize(originalGrid, designGrid))
        {
            throw new ArgumentException("Can only compare grids of the same size");
        }

        if (double.IsNaN(pixelSize) || pixelSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelSize), "Pixel size must be positive");
        }

        // The shift applies only while its option is shown. DepthOffset is never applied here,
        // even though VerticalShiftMetersEffective returns it.
        if (IsVerticallyShifted && ShowVerticalShift)
        {
            // The grid is changed in place, and cells equal to nullValue are passed so they can be
            // left out.
            GridHelpers.AddValueToGridInPlace(designGrid, nullValue, VerticalShiftMeters);
        }
        else if (IsCompactionRatioSelected || IsImportingOrExporting)
        {
            //compaction and import/export are both handled by the cut/fill bias calculation
            double[,] selected;
            // A null ratio falls back to 1, which means no compaction, and a null volume falls
            // back to 0. 0.0001 is passed as a fixed argument.
            _ = CutFillBias.CalculateCutBiasJJ(originalGrid, designGrid, nullValue, CompactionRatioEffective.GetValueOrDefault(1), ImportExportCubicMetersEffective.GetValueOrDefault(), pixelSize, 0.0001, out selected);
            // The ref parameter is replaced, so the caller's reference points to the new grid.
            designGrid = selected;
        }

        return designGrid;
    }

    #endregion
}
