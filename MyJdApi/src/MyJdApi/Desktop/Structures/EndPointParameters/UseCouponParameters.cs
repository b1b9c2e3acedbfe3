/*
 * Coupon redemption request holding the coupon string and the inherited token.
 */
using MyJdApi.Desktop.Structures;

namespace MyJdApi.Desktop.Structures.EndPointParameters
{
    public class UseCouponParameters : UserParameters
    {
        public string Coupon;
    }
}
