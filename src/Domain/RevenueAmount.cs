/*
 * Chooses which order amount counts as revenue, numbered 0 to 2.
 */
namespace MelveVo.Plugin.Misc.KlaviyoConnector.Domain
{
    public enum RevenueAmount
    {
        OrderTotal = 0,
        SubTotal = 1,
        NetProfit = 2
    }
}
