/*
 * Data types for one classified stop-list change: entries added or deleted since the last
 * snapshot, entries whose amount changed with their difference, and the new snapshot itself.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;

namespace Resto.Front.Api.StopListManagerPlugin
{
    public class ChangeList
    {
        public KeyValuePair<ProductAndSize, decimal>[] DeletedProducts;        
        public KeyValuePair<ProductAndSize, decimal>[] AddedProducts;
        public ChangedProducts[] ChangedProducts;
        public Dictionary<ProductAndSize, decimal> RemainingAmounts;
    }

    public class ChangedProducts
    {
        public ProductAndSize Product { get; set; }
        public decimal AmountDiff { get; set; }
    }
}
