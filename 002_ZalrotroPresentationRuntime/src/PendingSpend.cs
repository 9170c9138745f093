using System;

namespace Zalrotro.Presentation.Runtime
{
    // A gem spend whose reply has not arrived yet. A retried spend carries
    // the same id and the same target, so the resend is recognized and the
    // earlier result replayed rather than a second operation recorded.
    public sealed class PendingSpend
    {
        public const string Buy = "buy";
        public const string Exchange = "exchange";

        /// <summary>
        /// Kind is Buy or Exchange; an empty string means no spend is pending.
        /// </summary>
        public string Kind = "";
        public string OpId = "";          // "" = none: mint at spend time
        public string Target = "";        // itemId for exchange; sku for buy
        // The shop-stated cost recorded beside the identity. 0 = unknown.
        public int Cost;
    }

    [Serializable]
    internal sealed class PendingSpendFile
    {
        public int version = 1;
        public string publicId = "";
        public string kind = "";
        public string opId = "";
        public string target = "";
        public int cost;
    }

    // Orders accepted without a reply, recorded the same way.
    [Serializable]
    internal sealed class PendingOrderRec
    {
        public string orderId = "";
        public string orderRef = "";
        public string checkoutUrl = "";
        public string sku = "";
        public int gems;
        /// <summary>
        /// Price in satang, hundredths of the currency unit, matching priceSatang on the wire.
        /// </summary>
        public long priceSatang;
    }

    [Serializable]
    internal sealed class PendingOrdersFile
    {
        public int version = 1;
        public string publicId = "";
        /// <summary>
        /// Starts as an empty array instead of null, so a file with no orders still yields a usable
        /// list.
        /// </summary>
        public PendingOrderRec[] orders = new PendingOrderRec[0];
    }
}
