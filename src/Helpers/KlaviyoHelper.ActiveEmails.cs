/*
 * Collects the distinct email addresses tied to non-deleted orders in the Complete status, taken
 * from both the ordering customer's account and the order's billing address. Both lookups start
 * from one shared order query, run as two separate database queries, and are merged into one
 * case-insensitive set.
 */
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers
{
    /// <summary>
    /// Represents a context helper for Klaviyo
    /// </summary>
    public partial class KlaviyoHelper : IKlaviyoHelper
    {
        /// <summary>
        /// Gets list of all emails which have a completed order
        /// </summary>
        /// <returns>List of all emails which have an order</returns>
        public async Task<HashSet<string>> GetActiveEmailAddresses()
        {
            var orderRepository = EngineContext.Current.Resolve<IRepository<Order>>();
            var customerRepository = EngineContext.Current.Resolve<IRepository<Customer>>();
            var addressRepository = EngineContext.Current.Resolve<IRepository<Address>>();

            // This only builds the query; each join below runs it anew.
            var shippedOrdersQuery = orderRepository.Table
                .Where(o => !o.Deleted && o.OrderStatusId == (int)OrderStatus.Complete);

            // Deleted customers and customers with a null or empty email are dropped.
            var customerEmailsFilteredByOrderStatus = await shippedOrdersQuery
                .Join(customerRepository.Table, o => o.CustomerId, c => c.Id, (order, customer) => new { order, customer })
                .Where(x => !x.customer.Deleted && !string.IsNullOrEmpty(x.customer.Email))
                .Select(x => x.customer.Email)
                .Distinct()
                .ToListAsync();

            // Being an inner join, an order whose billing address id matches no address adds
            // nothing.
            var billingEmailsFilteredByOrderStatus = await shippedOrdersQuery
                .Join(addressRepository.Table, o => o.BillingAddressId, a => a.Id, (order, address) => new { order, address })
                .Where(x => !string.IsNullOrEmpty(x.address.Email))
                .Select(x => x.address.Email)
                .Distinct()
                .ToListAsync();

            var activeEmails = new HashSet<string>(customerEmailsFilteredByOrderStatus, StringComparer.OrdinalIgnoreCase);
            activeEmails.UnionWith(billingEmailsFilteredByOrderStatus);

            // The count is logged only when debug output is enabled.
            if (showDebugInfo)
                await LogMessageAsync($"Found {activeEmails.Count} active email addresses");
            return activeEmails;
        }
    }
}
