/*
 * Returns, as a list, every product from the operation service for which CheckTag is true; Plugin
 * treats these as the cafe products it moves on and off the stop list.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using System.Linq;

namespace Resto.Front.Api.StopListManagerPlugin
{
    public static partial class Extentions
    {
        public const String TAG = "Resto.Front.Api.StopListManagerPlugin.Cafe";

        public static List<IProduct> GetCafePoducts(this IOperationService service)
        {
            return service.GetAllProducts().Where(x => x.CheckTag()).ToList();
        }
    }
}
