/*
 * LiteDB-stored OAuth request token and its secret, stamped with the local creation time.
 */
using LiteDB;
using System;

namespace MyJdApi.Desktop.Structures
{
    [BsonField(nameof(UserRequestToken))]
    public class UserRequestToken
    {
        [BsonId]
        public string Token { get; set; }

        public string Secret { get; set; }
        
        public DateTime Created { get; set; } = DateTime.Now;
    }
}
