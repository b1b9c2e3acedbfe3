/*
 * Response types for unlock-related calls. GetChangelogResponse is an immutable error and
 * changelog pair that compares by value, and ResponseBase carries only a settable error string.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace UnlockLib.HelperCode
{
    public class GetChangelogResponse
    {
        public string Error { get; }
        public string Changelog { get; }

        public GetChangelogResponse(string error, string changelog)
        {
            Error = error;
            Changelog = changelog;
        }

        /// <summary>
        /// Two responses are equal when both strings match ordinally; a null string equals only
        /// another null.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is GetChangelogResponse response &&
                   Error == response.Error &&
                   Changelog == response.Changelog;
        }

        public override int GetHashCode()
        {
            // Mixes both string hashes so equal responses hash alike; the default comparer gives a
            // null string a hash of 0.
            var hashCode = 732671762;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Error);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Changelog);
            return hashCode;
        }
    }

    public class ResponseBase
    {
        public string Error { get; set; }
    }
}
