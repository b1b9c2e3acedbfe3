namespace MapLib
{
    using NGettext.Wpf;

    /// <summary>
    /// Only exists so the string extractor finds these drain-fitting method names for translation;
    /// never constructed.
    /// </summary>
    internal class DrainCreateMethodStrings
    {
        /// <summary>
        /// Generated method with nops that prevent property strings from getting dropped
        /// </summary>
        private DrainCreateMethodStrings()
        {
            Translation.Noop("Multi Fit");
            Translation.Noop("Best Fit");
            Translation.Noop("Linear Fit");
        }
    }
}
