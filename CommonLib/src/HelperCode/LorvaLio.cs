
/*
 * Declares option, mode and step enumerations that hold no logic. Where a member sets no value,
 * its number follows declaration order from the last explicit one.
 */
namespace CommonLib.HelperCode
{
    public enum LorvaLioButtonBackgroundColor
    {
        [System.ComponentModel.Description("Default")]
        Default = 0,
        [System.ComponentModel.Description("Transparent")]
        Transparent = 1
    }
    public enum LorvaLioCutFillColorSchemes
    {
        [System.ComponentModel.Description("Default - Magenta/Green")]
        Default = 0,
        /// <summary>
        /// Starting at 1 here makes RedGreenBlue2 equal 2 and RedGreenBlue1 equal 3, so the name
        /// suffixes count down as the values count up.
        /// </summary>
        [System.ComponentModel.Description("Red/Green/Blue (Bulking)")]
        RedGreenBlue3 = 1,
        [System.ComponentModel.Description("Red/Green/Blue (General)")]
        RedGreenBlue2,
        [System.ComponentModel.Description("Red/Green/Blue (Finishing)")]
        RedGreenBlue1
    }
    public enum LorvaLioCutFillColorSchemesV2
    {
        [System.ComponentModel.Description("Default - Magenta/Green")]
        Default = 0,
        /// <summary>
        /// Implicitly 1, the same number as RedGreenBlue3 in the older scheme enum.
        /// </summary>
        [System.ComponentModel.Description("Red/Green/Blue")]
        RedGreenBlue
    }
    public enum LorvaLioDesignTypes
    {
        None = 0,
        BestFit = 1,
        MultiFit = 2,
        SurfaceDrains = 3,
        AutoDrains = 4,
        Levees = 5,
        Offset = 6,
        Smooth = 7,
        PatternDrains = 8,
        ManualDrains = 9
    }
    /// <summary>
    /// A zero-initialised value equals None.
    /// </summary>
    public enum LorvaLioMaxTotalCutFillTypes
    {
        None = 0,
        Percentage = 1,
        Absolute = 2
    }
    public enum LorvaLioModes
    {
        None = 0,
        WizardMode = 1,
        ControlMode = 2
    }

    public enum LorvaLioSurfaceColorSchemesV2
    {
        [System.ComponentModel.Description("Red low, Blue high")]
        RedToBlue = 0,
        [System.ComponentModel.Description("Blue low, Red high")]
        BlueToRed
    }
    public enum LorvaLioWindowOpenActions
    {
        None = 0,
        ZoomToFullExtent = 1
    }
    /// <summary>
    /// Steps take the values 0 through 7 in listed order, so moving a member changes the number of
    /// every step after it.
    /// </summary>
    public enum LorvaLioWizardSteps
    {
        Introduction = 0,
        ChooseBoundary,
        ChooseJob,
        CollectElevationData,
        SurfaceElevationData,
        DesignSurface,
        ExportControlMap,
        ImplementControl
    }
}
