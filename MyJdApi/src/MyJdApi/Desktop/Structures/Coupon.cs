/*
 * LiteDB-stored coupon that carries a credit amount, which a user can redeem once through Use.
 */
using System;

using LiteDB;

namespace MyJdApi.Desktop.Structures
{
    [BsonField(nameof(Coupon))]
    public class Coupon
    {
        [BsonId]
        public string ID { get; set; }

        public double Credit { get; set; }

        public string UsedBy { get; set; }

        public DateTime ValidUntil { get; set; }

        [BsonIgnore]
        public bool Use(User user)
        {
            // Redeemable only while unused and not expired. On success, UsedBy records the user
            // and ValidUntil drops to DateTime.MinValue, so every later call returns false.
            if (this.UsedBy == null && this.ValidUntil >= DateTime.Now)
            {
                this.UsedBy = user.JdUsername;
                this.ValidUntil = DateTime.MinValue;
                return true;
            }

            return false;
        }
    }
}
