using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;

namespace Resto.Front.Api.StopListManagerPlugin
{
    /// <summary>
    /// Two pairs count as equal when their keys match, whatever the amounts, so set operations
    /// compare products only.
    /// </summary>
    public class ProductsComparer : IEqualityComparer<KeyValuePair<ProductAndSize, decimal>>
    {
        public bool Equals(KeyValuePair<ProductAndSize, decimal> x, KeyValuePair<ProductAndSize, decimal> y)
        {
            return object.Equals(x.Key, y.Key);
        }

        public int GetHashCode(KeyValuePair<ProductAndSize, decimal> obj)
        {
            return obj.Key.GetHashCode();
        }
    }
}
