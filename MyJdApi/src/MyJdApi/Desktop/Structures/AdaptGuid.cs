/*
 * Holds three related identifiers; the write-only FilterId setter ignores null and keeps the
 * current FilteredId.
 */
namespace MyJdApi.Desktop.Structures
{
    public class AdaptGuid
    {
        public string SampleId { get; set; }
        public string FilteredId { get; set; }
        public string OriginalId { get; set; }

        public string FilterId { set => this.FilteredId = value ?? this.FilteredId;}
    }
}
