using MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Services.Events;
using System.Threading.Tasks;
namespace MelveVo.Plugin.Misc.KlaviyoConnector
{
    public class EventConsumer :
    IConsumer<OrderPlacedEvent>,
    IConsumer<OrderPaidEvent>,
    IConsumer<OrderStatusChangedEvent>,
    IConsumer<EntityDeletedEvent<Order>>,
    IConsumer<EmailSubscribedEvent>,
    IConsumer<EmailUnsubscribedEvent>,
    IConsumer<EntityInsertedEvent<ShoppingCartItem>>,
    IConsumer<EntityDeletedEvent<ShoppingCartItem>>
    {
        private readonly IKlaviyoHelper _klaviyoHelper;

        public EventConsumer(IKlaviyoHelper klaviyoHelper)
        {
            _klaviyoHelper = klaviyoHelper;
        }

        /// <summary>
        /// Handles deleted order event
        /// </summary>
        /// <param name="eventMessage">Instance of <see cref="EntityDeletedEvent{Order}"/></param>
        public async Task HandleEventAsync(EntityDeletedEvent<Order> eventMessage)
        {
            var order = eventMessage.Entity;
            if (order is null) 
            {
                return;
            }
            await _klaviyoHelper.ProcessCanceledOrderAsync(order);
        }

        /// <summary>
        /// Handles cancelled order event
        /// </summary>
        /// <param name="eventMessage">Instance of <see cref="OrderStatusChangedEvent"/></param>
        public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
        {
            var order = eventMessage.Order;
            if (order is null)
            {
                return;
            }
            if (order.OrderStatus != OrderStatus.Cancelled)
            {
                return;
            }
            await _klaviyoHelper.ProcessCanceledOrderAsync(order);
        }

        /// <summary>
        /// Handles order place event
        /// </summary>
        /// <param name="eventMessage">Instance of <see cref="OrderPlacedEvent"/></param>
        public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
        {
            if (eventMessage?.Order != null)
            {
                await _klaviyoHelper.ProcessPlacedOrderAsync(eventMessage.Order, false);
            }
        }

        /// <summary>
        /// Handles order paid event
        /// </summary>
        /// <param name="eventMessage">Instance of <see cref="OrderPaidEvent"/></param>
        public async Task HandleEventAsync(OrderPaidEvent eventMessage)
        {
            if (eventMessage?.Order != null)
            {
                await _klaviyoHelper.ProcessPlacedOrderAsync(eventMessage.Order, true);
            }
        }

        /// <summary>
        /// Handles subscription event
        /// </summary>
        /// <param name="eventMessage">Instance of <see cref="EmailSubscribedEvent"/></param>
        public async Task HandleEventAsync(EmailSubscribedEvent eventMessage)
        {
            if (eventMessage?.Subscription != null)
            {
                await _klaviyoHelper.ProcessSubscriptionAsync(eventMessage.Subscription);
            }
        }

        /// <summary>
        /// Handles unsubscription event
        /// </summary>
        /// <param name="eventMessage">Instance of <see cref="EmailUnsubscribedEvent"/></param>
        public async Task HandleEventAsync(EmailUnsubscribedEvent eventMessage)
        {
            if (eventMessage?.Subscription != null)
            {
                await _klaviyoHelper.ProcessUnSubscriptionAsync(eventMessage.Subscription);
            }
        }

        /// <summary>
        /// Handles add to shopping cart event
        /// </summary>
        /// <param name="eventMessage">Instance of <see cref="EntityInsertedEvent{ShoppingCartItem}"/></param>
        public async Task HandleEventAsync(EntityInsertedEvent<ShoppingCartItem> eventMessage)
        {
            if (eventMessage?.Entity != null)
            {
                await _klaviyoHelper.ProcessAddToCartAsync(eventMessage.Entity);
            }
        }

        /// <summary>
        /// Handles remove from shopping cart event
        /// </summary>
        /// <param name="eventMessage">Instance of <see cref="EntityDeletedEvent{ShoppingCartItem}"/></param>
        public async Task HandleEventAsync(EntityDeletedEvent<ShoppingCartItem> eventMessage)
        {
            if (eventMessage?.Entity != null)
            {
                await _klaviyoHelper.ProcessRemoveFromCartAsync(eventMessage.Entity);
            }
        }
    }
}
