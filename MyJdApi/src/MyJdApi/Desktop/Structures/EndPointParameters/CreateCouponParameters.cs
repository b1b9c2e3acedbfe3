/*
 * Coupon creation request with a credit amount and an expiry that defaults to one month after
 * construction.
 */
using System;
using MyJdApi.Desktop.Structures;

namespace MyJdApi.Desktop.Structures.EndPointParameters
{
    public class CreateCouponParameters : UserParameters
    {
        public double Credit;
        public DateTime ValidUntil = DateTime.Now.AddMonths(1);
    }
}
