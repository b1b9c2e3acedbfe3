/*
 * Passes the enum display strings through NGettext's Noop so text-extraction tools find them as
 * translatable. Noop only marks the strings and does not translate them at this point.
 */
using System;

namespace CommonLib.Comms
{
    // For xgettext to detect them as translatable
    internal class EnumTranslation
    {
        /// <summary>
        /// The constructor is private and has no callers inside the class, so these calls never
        /// need to run to serve their purpose.
        /// </summary>
        EnumTranslation()
        {
            NGettext.Wpf.Translation.Noop("Auto-Detect");
            NGettext.Wpf.Translation.Noop("Non-iGrade");
            NGettext.Wpf.Translation.Noop("iGrade UCC1");
            NGettext.Wpf.Translation.Noop("iGrade UCC2");
            NGettext.Wpf.Translation.Noop("Single");
            NGettext.Wpf.Translation.Noop("Dual implements");
            NGettext.Wpf.Translation.Noop("Two receivers on one implement");
            NGettext.Wpf.Translation.Noop("Triple implements");
        }
    }
}
