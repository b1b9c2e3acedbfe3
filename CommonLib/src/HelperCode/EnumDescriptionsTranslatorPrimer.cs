namespace CommonLib.HelperCode {
    using static NGettext.Wpf.Translation;

    /// <summary>
    /// Never called at run time; the _() calls only mark enum labels so the gettext extractor picks
    /// them up for translation.
    /// </summary>
    internal static class EnumDescriptionsTranslatorPrimer {
        // ReSharper disable once UnusedMember.Local
        static EnumDescriptionsTranslatorPrimer() {
            // These are parsed by the translation toolkit, do not remove!
            // Put enum descriptions here, to extract these messages and translate.
            // WMEE GenerationMethodEnum
            _("Average");
            _("Snap fit");
            _("Average, on top");

            // Autothrow mode
            _("Track left");
            _("Track right");
            _("Single point");

            //HPMethod
            _("Classic");
        }
    }
}
