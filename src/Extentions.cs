using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using System.Linq;

namespace Resto.Front.Api.StopListManagerPlugin
{
    public static class Extentions
    {
        public const String TAG = "Resto.Front.Api.StopListManagerPlugin.Cafe";

        /// <summary>
        /// True only when the product has the tag and its value parses as true; a missing or
        /// unparsable tag counts as false.
        /// </summary>
        public static Boolean CheckTag(this IProduct product)
        {
            if(product != null && product.Tags != null && product.Tags.Any())
            {
                var tag = product.Tags.FirstOrDefault(x => x.Key == TAG);
                if (tag != null)
                {
                    var val1 = PluginContext.Operations.RestoParseBoolean(tag.Value);
                    if(val1 != null)
                    {
                        return val1.Value;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the full product list on every call and keeps only tagged products.
        /// </summary>
        public static List<IProduct> GetCafePoducts(this IOperationService service)
        {
            return service.GetAllProducts().Where(x => x.CheckTag()).ToList();
        }
    }
}
