/*
 * Filters subscribers by completed orders, with Any as zero, the default.
 */
namespace MelveVo.Plugin.Misc.KlaviyoConnector.Domain
{
    public enum SubscriberPurchaseFilter
    {
        Any = 0,
        WithoutCompletedOrders = 1,
        WithCompletedOrders = 2
    }
}
