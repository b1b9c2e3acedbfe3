// Stand-in for NGettext.Wpf (Translation class) written for this project; hands on to the NGettext package.
using NGettext;

namespace NGettext.Wpf
{
    public static class Translation
    {
        /// <summary>The catalog the program's start loads; null leaves the message ids untranslated.</summary>
        public static ICatalog Catalog { get; set; }

        public static string _(string msgId, params object[] args)
        {
            if (Catalog != null)
                return args != null && args.Length > 0 ? Catalog.GetString(msgId, args) : Catalog.GetString(msgId);
            return args != null && args.Length > 0 ? string.Format(msgId, args) : msgId;
        }

        /// <summary>Marks a message id for extraction without translating it.</summary>
        public static string Noop(string msgId) => msgId;
    }
}
