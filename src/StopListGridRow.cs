/*
 * Row and table shapes for showing stop-list entries: a product with its size, its remaining
 * amount and its total restricted amount, both as whole numbers.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;

namespace Resto.Front.Api.StopListManagerPlugin
{
    public class StopListGridRow
    {
        public ProductAndSize CurrentProduct { get; set; }
        public int RemainingAmount { get; set; }
        public int TotalRestrictedAmount { get; set; }
    }

    public class StopListTable
    {
        public List<StopListGridRow> StopListRows { get; set; }
    }
}
