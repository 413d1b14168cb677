/*
 * Picks which product field serves as its identifier, chosen by a ProductKey value, and returns it
 * trimmed.
 */
using MelveVo.Plugin.Misc.KlaviyoConnector.Domain;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Extentions;

public static class ProductExtentions
{
    public static string GetProductId(this Product product, ProductKey productKey)
    {
        // A null product yields an empty string rather than throwing.
        if (product == null)
        {
            return "";
        }

        // Null text fields become empty before trimming, and an unlisted key also gives an empty
        // string, so the result is never null.
        return productKey switch
        {
            ProductKey.Id => product.Id.ToString().Trim(),
            ProductKey.ManufacturerPartNumber => (product.ManufacturerPartNumber ?? "").Trim(),
            ProductKey.Sku => (product.Sku ?? "").Trim(),
            ProductKey.Gtin => (product.Gtin ?? "").Trim(),
            _ => "",
        };
    }
}
