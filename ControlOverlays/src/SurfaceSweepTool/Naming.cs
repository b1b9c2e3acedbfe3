/*
 * Supplies every user-visible text of the sweep tool as a static property that passes an English
 * literal to the gettext lookup `_` imported from NGettext.Wpf.Translation. Each property is
 * expression-bodied, so the lookup runs again on every read and callers get whatever it returns at
 * that moment; nothing is cached. The English literal is also the message id. Rewording it changes
 * the key looked up in the catalogues, and where a catalogue has no entry gettext returns the
 * English text itself.
 */
using static NGettext.Wpf.Translation;

namespace ControlOverlays.SurfaceSweepTool
{
    /// <summary>
    /// The sweep tool's labels and tool tips, translated.
    /// </summary>
    public static class Naming
    {
        /// <summary>
        /// Keep each argument a plain string literal inside the call. Message extraction tools that
        /// scan for `_("...")` only pick up literals, so a computed or concatenated argument would
        /// leave the text out of the catalogues.
        /// </summary>
        public static string SweepTool => _("Sweep Tool");
        public static string AddPointsToASurface => _("Add points to a surface");
        public static string AddSectionTitleCase => _("Add Section");
        public static string AddSurfaceAndADrainToSee => _("Add a surface and a drain to see");
        public static string AddTool => _("Add");
        public static string AddsASweepAlongTheSelectedLine => _("Adds a sweep along the selected line");
        /// <summary>
        /// The property name and its English text do not match word for word. Code refers to the
        /// name and translators see only the text, so rewording the text needs no code change, but
        /// renaming the property breaks every reference to it.
        /// </summary>
        public static string AppliesYourChangesPersistsTheStatsToracksAnnotationAndCloses => _("Applies your changes, keeps the stats as the track's annotation and closes");
        public static string ApplySaveAndClose => _("Apply, save and close");
        public static string ApplyToAll => _("Apply to all");
        public static string AutoUpdate => _("Auto update");
        public static string CamberIsTheCurveOfARoadMeasuredAtTheCentreToolTip => _("Camber is the curve of a road, measured at the centre");
        public static string CancelTitleCase => _("Cancel");
        public static string Contains => _("Contains");
        public static string CopyAllStatsTablesToClipboard => _("Copy all stats tables to clipboard");
        public static string CopyAllToClipboard => _("Copy all to clipboard");
        public static string CopyStatsTableToClipboard => _("Copy stats table to clipboard");
        public static string CopyToClipboard => _("Copy to clipboard");
        public static string Cubic => _("Cubic");
        public static string CutFillDiggingStatsAreOldClickHereToRegenerate => _("Cut/fill digging stats are old, click here to regenerate");
        public static string DesignedElevation => _("Designed elevation");
        public static string DesignedElevationToolTip => _("The elevation of the design along the line");
        public static string DirectToGroundToolTip => _("Runs the batters directly to the ground");
        public static string Distance => _("Distance");
        /// <summary>
        /// A fragment rather than a sentence. It reads as the tail of a phrase placed after a
        /// distance, so a translation has to make sense in that position.
        /// </summary>
        public static string DistanceFromLineStart => _("from line start");
        public static string DistanceToAnnotation => _("Distance along the line to this section");
        public static string DrainTitleCase => _("Drain");
        /// <summary>
        /// This matches the sweep: a drain cell whose design lies above the current surface is
        /// skipped, so a drain never raises the ground.
        /// </summary>
        public static string DrainToolTip => _("A drain only cuts");
        public static string EditPoints => _("Edit points");
        public static string EditSweepProfiles => _("Edit sweep profiles");
        public static string EditWhichStatsAreShownToolTip => _("Edit which stats are shown");
        public static string EnablesAccessToAdjustingTheCrossSectionPoints => _("Enables access to adjusting the cross section points");
        public static string Height => _("Height");
        public static string HeightAndCubic => _("Height and cubic");
        public static string HeightAndCubicToolTip => _("Shows both the height difference and the cubic volumes");
        /// <summary>
        /// Also a parenthesised fragment that is meant to sit beside a height figure rather than
        /// stand alone.
        /// </summary>
        public static string HeightInLengthUnit => _("(height in the chosen length unit)");
        public static string HowMuchTheHorizontalSampleDistanceWillBeWhenGeneratingStats => _("How far apart, horizontally, the samples are when generating stats");
        public static string LineReverse => _("Reverse line");
        public static string MakesAProfileSymmetricalToolTip => _("Makes the profile symmetrical");
        public static string NoCutFillDetected => _("No cut/fill detected");
        public static string OK => _("OK");
        public static string Options => _("Options");
        public static string PleaseWaitWhileWeCalculate => _("Please wait while we calculate");
        public static string PointStats => _("Point stats");
        public static string PreviouslyUsedKeyboardShortcut => _("Previously used keyboard shortcut");
        public static string ResetProfileView => _("Reset profile view");
        public static string RoadTitleCase => _("Road");
        public static string SampleDistanceAlongTheLine => _("Sample distance along the line");
        public static string SetAMaximumCutGuideHere => _("Set a maximum cut guide here");
        public static string SetAMinimumCutGuideHere => _("Set a minimum cut guide here");
        public static string ShapesWillUpdateWhenPropertiesChange => _("Shapes will update when properties change");
        public static string ShowCamber => _("Show camber");
        public static string ShowCutFillInPlottingWindows => _("Show cut/fill in the plotting windows");
        /// <summary>
        /// Despite the name, the text shown is "Show cut/fill". It is a separate message id from
        /// ShowCutFillInPlottingWindows and is translated on its own.
        /// </summary>
        public static string ShowCutFullView => _("Show cut/fill");
        public static string ShowsHeightDifferenceBetweenMeasurementsHigherMeansMoreCut => _("Shows the height difference between measurements; higher means more cut");
        public static string StatColumnsTitleCase => _("Stat Columns");
        public static string StopEdittingThePoints => _("Stop editing the points");
        public static string SymmetricalCapitalized => _("Symmetrical");
        /// <summary>
        /// gettext keeps one entry per identical literal, so this "Apply" and any other uncontexted
        /// "Apply" in the same catalogue always share one translation.
        /// </summary>
        public static string TimeOutCTSApply => _("Apply");
        public static string ToSeeCutFillGraphYouMustHaveAtLeastTwoAssessmentSurfaces => _("To see the cut/fill graph you must have at least two assessment surfaces");
        public static string Warnings => _("Warnings");
        public static string WarningsToolTip => _("The drain runs above the ground or crosses it");
    }

    /// <summary>
    /// Texts of the sweep tool's stats.
    /// </summary>
    public static class SweeperHelpers
    {
        /// <summary>
        /// Sits in a second class but uses the same imported lookup, so it is translated exactly
        /// like the labels above.
        /// </summary>
        public static string CubicStatsToolTip => _("Shows the cut and fill volumes moved between measurements");
    }
}
