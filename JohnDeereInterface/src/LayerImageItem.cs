using System;
using System.Collections.Generic;

namespace JohnDeereInterface
{
    /// <summary>
    /// One map layer image offered for download: its title, its links and the date it is sorted by.
    /// </summary>
    public class LayerImageItem
    {
        public string title { get; set; }
        public List<JdLink> links { get; set; }
        public DateTime date { get; set; }

        public LayerImageItem(string title, List<JdLink> links, DateTime date)
        {
            this.title = title;
            this.links = links;
            this.date = date;
        }
    }
}
