/*
 * Names which product field serves as identifier, numbered 0 to 3.
 */
namespace MelveVo.Plugin.Misc.KlaviyoConnector.Domain
{
    public enum ProductKey
    {
        Id = 0,
        Sku = 1,
        Gtin = 2,
        ManufacturerPartNumber = 3
    }
}
