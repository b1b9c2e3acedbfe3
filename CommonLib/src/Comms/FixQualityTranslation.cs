using NGettext.Wpf;

namespace CommonLib.Comms {
    /// <summary>
    /// Never instantiated. Its private constructor only marks the fix-quality labels for gettext
    /// extraction, so a new FixQuality label must be added here to be translated.
    /// </summary>
    public class FixQualityTranslation {
        // Internal class used to mark fix quality strings in code so they are parsed by gettext
        private FixQualityTranslation()
        {
            Translation.Noop("Unknown");
            Translation.Noop("No fix");
            Translation.Noop("GPS Only");
            Translation.Noop("Differential");
            Translation.Noop("Pulse-per-sec");
            Translation.Noop("RTK");
            Translation.Noop("Float-RTK");
            Translation.Noop("Estimated");
            Translation.Noop("Manual");
            Translation.Noop("Simulated");
        }
    }
}
