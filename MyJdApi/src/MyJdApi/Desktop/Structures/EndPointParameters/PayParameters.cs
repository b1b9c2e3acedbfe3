/*
 * Payment request holding sale items keyed by tier and a nonce, alongside the inherited token.
 */
using System.Collections.Generic;

namespace MyJdApi.Desktop.Structures.EndPointParameters
{
    public enum ABsTiers
    {
        TIER1,
        TIER2,
        TIER3,
    }

    public class SaleItem
    {
        public string Title;

        public int Quantity;

        public double PricePerUnit;
    }

    public class PayParameters : UserParameters
    {
        /// <summary>
        /// Keyed by tier, so each tier holds at most one SaleItem.
        /// </summary>
        public Dictionary<ABsTiers, SaleItem> SaleItems;

        public string Nonce;
    }
}
