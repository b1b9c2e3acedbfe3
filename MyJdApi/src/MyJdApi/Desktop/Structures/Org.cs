/*
 * LiteDB-stored organisation keyed by OrgId that holds its credit balance.
 */
using LiteDB;

namespace MyJdApi.Desktop.Structures
{
    [BsonField(nameof(Org))]
    public class Org
    {

        [BsonId]
        public string OrgId { get; set; }

        public double Credit { get; set; }
    }
}
