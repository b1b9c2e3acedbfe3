/*
 * Coupon creation response that returns the coupon string, plus the inherited Error.
 */
using MyJdApi.Desktop.Structures;

namespace TelvaNia.HelperCode.Structures.EndPointResults
{
    public class CreateCouponResult : Result
    {
        public string Coupon;
    }
}
