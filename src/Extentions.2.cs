using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;

namespace Resto.Front.Api.StopListManagerPlugin
{
    public static class Extentions
    {
        public static List<IProduct> GetCafePoducts(this IOperationService os)
        {
            return os.GetAllProducts().Where(x => x.CheckTag()).ToList();
        }
        /// <summary>
        /// True when any tag's group name and value both match the configured TagName and TagValue
        /// exactly.
        /// </summary>
        public static bool CheckTag(this IProduct product)
        {
            return product.ProductTags.Any(x => x.Group.Name == Properties.Settings.Default.TagName && x.Value == Properties.Settings.Default.TagValue);
        }
    }
}
