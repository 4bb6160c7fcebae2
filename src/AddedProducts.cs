using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;

namespace Resto.Front.Api.StopListManagerPlugin
{
    /// <summary>
    /// Pairs a product and size with the signed change in its amount.
    /// </summary>
    class ChangedProducts
    {
        public ProductAndSize Product { get; set; }
        public decimal AmountDiff { get; set; }
    }

    class ChangeList
    {
        /// <summary>
        /// Each pair holds a product and size with its amount.
        /// </summary>
        public KeyValuePair<ProductAndSize, decimal>[] AddedProducts { get; set; }

        public ChangedProducts[] ChangedProducts { get; set; }

        public KeyValuePair<ProductAndSize, decimal>[] DeletedProducts { get; set; }

        public Dictionary<ProductAndSize, decimal> RemainingAmounts { get; set; }
    }
}
