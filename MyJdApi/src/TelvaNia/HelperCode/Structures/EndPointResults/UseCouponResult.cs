/*
 * Coupon redemption response with a success flag and an Org, plus Error.
 */
using MyJdApi.Desktop.Structures;

namespace TelvaNia.HelperCode.Structures.EndPointResults
{
    public class UseCouponResult : Result
    {
        public bool Success;

        public Org Org;
    }
}
