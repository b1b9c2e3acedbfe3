/*
 * LiteDB-stored user keyed by JD username, with an admin flag, linked JD data, an organisation and
 * preference flags.
 */
using JohnDeereInterface;
using LiteDB;

namespace MyJdApi.Desktop.Structures
{
    [BsonField(nameof(User))]
    public class User
    {
        [BsonId]
        public string JdUsername { get; set; }
        
        public bool Admin { get; set; }

        public JdUser JDData { get; set; }

        public string OrgId { get; set; }

        public bool Filtered { get; set; }

        public bool Metric { get; set; } = true;

        /// <summary>
        /// Not persisted, so any value is lost on reload.
        /// </summary>
        [BsonIgnore]
        public string BraintreeId { get; set; }
    }
}
