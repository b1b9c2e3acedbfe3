/*
 * Shows contour statistics for a `ContourBankData` held in the `DataContext`, and lets the user
 * copy or save them as one text report. `combinedDataSet` builds that report, and both the
 * clipboard and save handlers use it. Other handlers apply the design through the bound editor,
 * open the hydraulic settings dialog, or close the window. The window records when it was created
 * so that the `Closed` handler can report how long it stayed open.
 */
using CommonLib;
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowContourInfo.xaml
    /// </summary>
    public partial class WindowContourInfo : Window
    {
        /// <summary>
        /// Set when the window is constructed, not when it is first shown. The `Closed` handler
        /// subtracts it from the current UTC time to get the time the window was open.
        /// </summary>
        DateTime _opened = DateTime.UtcNow;
        public WindowContourInfo()
        {
            InitializeComponent();
            // This runs however the window closes, whether from `buttonClose_Click` or from the
            // title bar.
            Closed += windowContourInfo_Closed;
        }

        private void windowContourInfo_Closed(object sender, EventArgs e)
        {
            Telemetry.TrackFeature(Telemetry.AreaContour,
                Telemetry.ActionClose,
                Telemetry.FeatureStats,
                Telemetry.PageStats,
                timeIn: DateTime.UtcNow - _opened);
        }

        /// <summary>
        /// This is null when the `DataContext` is not a `ContourBankData`. Every handler below
        /// dereferences it, so the `DataContext` must be set before any button is used.
        /// </summary>
        ContourBankData _data => DataContext as ContourBankData;

        /// <summary>
        /// The "Generated Points" and "Interpolated Points" sections are always written, first and
        /// last. The cut/fill, water and section sections in between are added only when their text
        /// is not null or whitespace. For example, with an empty `WaterText`, the output has
        /// generated points, cut/fill, section details and interpolated points.
        /// </summary>
        private string combinedDataSet()
        {
            var contents = new StringBuilder();
            contents.AppendLine("Generated Points");
            contents.AppendLine("################");
            contents.AppendLine();
            contents.AppendLine(_data.Stats.ControlPointText);
            contents.AppendLine();
            if (!string.IsNullOrWhiteSpace(_data.Stats.CutFillText))
            {
                contents.AppendLine("Cut/Fill Stats");
                contents.AppendLine("##############");
                contents.AppendLine();
                contents.AppendLine(_data.Stats.CutFillText);
                contents.AppendLine();
                // Only the cut/fill section ends with two blank lines; the other optional sections
                // end with one.
                contents.AppendLine();
            }
            if (!string.IsNullOrWhiteSpace(_data.Stats.WaterText))
            {
                contents.AppendLine("Water Flow Details");
                contents.AppendLine("##################");
                contents.AppendLine();
                contents.AppendLine(_data.Stats.WaterText);
                contents.AppendLine();
            }
            if (!string.IsNullOrWhiteSpace(_data.Stats.SectionShapesText))
            {
                contents.AppendLine("Section Details");
                contents.AppendLine("###############");
                contents.AppendLine();
                contents.AppendLine(_data.Stats.SectionShapesText);
                contents.AppendLine();
            }
            contents.AppendLine("Interpolated Points");
            contents.AppendLine("###################");
            contents.AppendLine();
            contents.AppendLine(_data.Stats.InterpolatedPointText);
            return contents.ToString();
        }

        /// <summary>
        /// Maps a stop reason to a short label for display. `Boundary` gives "Edge" and `Target`
        /// gives "Line". `None`, `Invalid`, `NoChange` and any value not listed all give "-".
        /// </summary>
        public static string StopReasonToAbbrev(HelperCode.ContourStopReason stopReason)
        {
            switch (stopReason)
            {

                case HelperCode.ContourStopReason.None:
                    return "-";
                case HelperCode.ContourStopReason.Boundary:
                    return "Edge";
                case HelperCode.ContourStopReason.Flat:
                    return "Flat";
                case HelperCode.ContourStopReason.Loop:
                    return "Loop";
                case HelperCode.ContourStopReason.Target:
                    return "Line";
                case HelperCode.ContourStopReason.TargetBoundaryHit:
                    return "Hit";
                case HelperCode.ContourStopReason.Invalid:
                case HelperCode.ContourStopReason.NoChange:
                default:
                    return "-";
            }
        }

        private void buttonCopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            Telemetry.TrackFeature(Telemetry.AreaContour,
                $"{Telemetry.ActionClipboard}",
                $"{Telemetry.FeatureText}",
                $"{Telemetry.PageStats}",
                $"{Telemetry.ParamUnits}", $"{_data.Stats.ShowUnits}",
                "UseTabs", $"{_data.Stats.UseTabDelimiter}");
            // The report is rebuilt from the current stats each time the button is clicked, so it
            // reflects the latest `ShowUnits` and delimiter settings.
            Clipboard.SetDataObject(combinedDataSet());
            CommonLib.HelperCode.Beeper.Beep(800, 200);
        }

        private void buttonSaveToDisk_Click(object sender, RoutedEventArgs e)
        {
            // `FilterIndex` is 1-based. Here 1 is CSV, 2 is TSV and 3 is all files, and the
            // starting choice follows the current delimiter setting.
            var dialog = new Microsoft.Win32.SaveFileDialog()
            {
                FileName = $"Contour stats{(_data.Stats.IncludeHydraulics ? " and water" : "")} export",
                Filter = "CSV files (*.csv)|*.csv|TSV files (*.tsv)|*.tsv|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = _data.Stats.UseTabDelimiter ? 2 : 1,
                RestoreDirectory = true,
                OverwritePrompt = true,
            };
            // `ShowDialog` returns a nullable bool, so a null result is treated the same as
            // cancel.
            if (dialog.ShowDialog() == true)
            {
                // Choosing "All files" (index 3) leaves the delimiter setting as it was.
                // Otherwise, for example, picking TSV (index 2) turns tab delimiting on before the
                // report is built and before the telemetry below records it.
                if (dialog.FilterIndex != 3)
                {
                    _data.Stats.UseTabDelimiter = dialog.FilterIndex == 2;
                }
                File.WriteAllText(dialog.FileName, combinedDataSet());
                CommonLib.HelperCode.Beeper.Beep(800, 200);

                Telemetry.TrackFeature(Telemetry.AreaContour,
                    Telemetry.ActionSave,
                    Telemetry.FeatureText,
                    Telemetry.PageStats,
                    "Choice", "OK",
                    $"{Telemetry.ParamUnits}", $"{_data.Stats.ShowUnits}",
                    "UseTabs", $"{_data.Stats.UseTabDelimiter}"
                    );
            }
            else
            {
                Telemetry.TrackFeature(Telemetry.AreaContour,
                    Telemetry.ActionSave,
                    Telemetry.FeatureText,
                    Telemetry.PageStats,
                    "Choice", "Cancel",
                    $"{Telemetry.ParamUnits}", $"{_data.Stats.ShowUnits}",
                    "UseTabs", $"{_data.Stats.UseTabDelimiter}"
                    );
            }
        }

        private async void buttonApplyDesign_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when the bound editor is not a `ContourBankEditor`.
            if (_data.Editor is ContourBankEditor ctrl)
            {
                // The preview telemetry is sent only after the asynchronous apply has finished
                // without throwing.
                await ctrl.ApplyContourDesignAsync(showBusyIndicator: true);
                Telemetry.TrackFeature(Telemetry.AreaContour,
                    Telemetry.ActionPreview,
                    Telemetry.FeatureDesign,
                    Telemetry.PageStats);
            }
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared before `Close`, and this class does not clear it on any other
            // close path.
            _data.StatsWindowOpen = false;
            Close();
        }

        private void buttonEnableWater_Click(object sender, RoutedEventArgs e)
        {
            Telemetry.TrackFeature(Telemetry.AreaContour,
                "Open",
                Telemetry.FeatureWater,
                Telemetry.PageStats);
            var window = new WindowHydraulicSettings(this, _data);
            if (window.ShowDialog() == true && window.EnableDisableChoice.HasValue)
            {
                // `HydraulicsEnabled` changes only when the dialog returns true and a choice was
                // made. A cancel, or a true result without a choice, leaves it unchanged.
                _data.HydraulicsEnabled = window.EnableDisableChoice.Value;
            }

        }
    }
}
