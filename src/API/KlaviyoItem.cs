/*
 * One line-item row, used in the Items lists of the add-to-cart and order events. It holds product
 * identity, quantity, unit price, row total, links, categories and brand, and Categories starts as
 * an empty list.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Misc.KlaviyoConnector.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API;
public class KlaviyoItem
{
    public KlaviyoItem()
    {
        Categories = new List<string>();
    }

    public string ProductID { get; set; }
    public string SKU { get; set; }
    public string ProductName { get; set; }
    public int Quantity { get; set; }
    public double ItemPrice { get; set; }
    public double RowTotal { get; set; }

    [JsonProperty("ProductURL")]
    public string ProductURL { get; set; }

    [JsonProperty("ImageURL")]
    public string ImageURL { get; set; }

    public List<string> Categories { get; set; }

    public string Brand { get; set; }
}
