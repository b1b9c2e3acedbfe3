/*
 * LiteDB-stored access token with its secret, an associated request token, the owner's username,
 * and creation and last-use times.
 */
using LiteDB;
using System;

namespace MyJdApi.Desktop.Structures
{
    [BsonField(nameof(UserToken))]
    public class UserToken
    {
        [BsonId]
        public string Token { get; set; }

        public string Secret { get; set; }

        public string RequestToken { get; set; }

        public string JdUsername { get; set; }

        public DateTime Created { get; set; } = DateTime.Now;

        public DateTime LastUse { get; set; } = DateTime.Now;
    }
}
