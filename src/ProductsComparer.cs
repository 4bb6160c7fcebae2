/*
 * Equality for stop-list snapshot entries that compares product id and size id and ignores the
 * decimal amount, so Plugin's Except and Intersect match the same product and size across
 * snapshots. Two missing sizes count as equal; a missing size and a present one do not.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;

namespace Resto.Front.Api.StopListManagerPlugin
{
    public sealed class ProductsComparer : IEqualityComparer<KeyValuePair<ProductAndSize, decimal>>
    {
        public Boolean Equals(KeyValuePair<ProductAndSize, decimal> x, KeyValuePair<ProductAndSize, decimal> y)
        {
            return AreSizesEqual(x.Key.GuidSize, y.Key.GuidSize) &&
                   x.Key.Product.Id == y.Key.Product.Id;
        }

        private Boolean AreSizesEqual(IProductSize x, IProductSize y)
        {
            return AreSizesEqual(x?.Id, y?.Id);
        }

        private Boolean AreSizesEqual(Guid? x, Guid? y)
        {
            if (x == null && y == null) return true;
            if (x == null || y == null) return false;
            return x.Value == y.Value;

        }

        public Int32 GetHashCode(KeyValuePair<ProductAndSize, decimal> obj)
        {
            return obj.Key.Product.Id.GetHashCode() ^ obj.Key.GuidSize.GetHashCode();
        }
    }
}
