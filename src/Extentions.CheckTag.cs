/*
 * Tests whether a product carries the tag set in the plugin settings.
 */
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;

namespace Resto.Front.Api.StopListManagerPlugin
{
    public static partial class Extentions
    {
        public static bool CheckTag(this IProduct product)
        {
            // Group name and value must both match, compared case-sensitively.
            return product.ProductTags.Any(x => x.Group.Name == Properties.Settings.Default.TagName && x.Value == Properties.Settings.Default.TagValue);
        }
    }
}
