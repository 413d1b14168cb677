/*
 * Serves a small storefront and admin area over the host's repositories. Each action changes data
 * and then publishes the matching nopCommerce event through IEventPublisher, so the plugin's
 * consumers react as they would in a real shop. A shopper goes from Index or ProductDetails to
 * AddProductToCart and Cart, then to CheckoutController.Confirm, which turns the cart into an
 * Order with OrderItems and empties the cart. NewsletterController switches a subscription's
 * Active flag. AdminController installs the plugin through PluginList, sets the store scope, and
 * lists system warnings, log entries and orders, and its order changes publish events too. Pages
 * are HTML strings handed as the model to the Store or Admin view.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Web.Areas.Admin.Models.Common;

// The host's storefront and admin pages: each action raises the event nopCommerce raises for it

public class HomeController(IRepository<Product> productRepository) : Controller
{
    /// <summary>
    /// Each product becomes its own form posting to AddProductToCart. The name is HTML-encoded and
    /// the price uses the 0.00 format, so a price of 12.5 shows as 12.50.
    /// </summary>
    [HttpGet("/")]
    public IActionResult Index()
    {
        var html = new StringBuilder("<h1>Store</h1>");
        foreach (var product in productRepository.Table)
            html.Append($"<form method=\"post\" action=\"/addproducttocart/{product.Id}\">{WebUtility.HtmlEncode(product.Name)} {product.Price:0.00} <button>Add to cart</button></form>");
        // Both buttons submit the same email field; the Unsubscribe button's formaction sends it
        // to /newsletter/unsubscribe instead of the form's subscribe action.
        html.Append("<form method=\"post\" action=\"/newsletter/subscribe\"><input name=\"email\" /> <button>Subscribe</button> " +
            "<button formaction=\"/newsletter/unsubscribe\">Unsubscribe</button></form>");
        return View("Store", html.ToString());
    }
}

public class ProductController(IRepository<Product> productRepository, IUrlRecordService urlRecordService) : Controller
{
    /// <summary>
    /// Matches any single-segment path. ASP.NET Core's route precedence tries literal templates
    /// such as "cart" or "checkout" first, and the route name "Product" lets URLs be generated by
    /// that name.
    /// </summary>
    [HttpGet("{SeName}", Name = "Product")]
    public async Task<IActionResult> ProductDetails(string seName)
    {
        // Scans every product and asks IUrlRecordService for each one's search-engine name. The
        // first exact match wins, and a path matching none gives 404.
        foreach (var product in productRepository.Table)
            if (await urlRecordService.GetSeNameAsync(product) == seName)
            {
                // Stores the matched id in the route values under "productid", so code later in
                // this request that reads that route value sees this product.
                RouteData.Values["productid"] = product.Id;
                return View("Store", $"<h1>{WebUtility.HtmlEncode(product.Name)}</h1><p>{product.Price:0.00}</p>" +
                    $"<form method=\"post\" action=\"/addproducttocart/{product.Id}\"><button>Add to cart</button></form>");
            }

        return NotFound();
    }
}

public class ShoppingCartController(IRepository<ShoppingCartItem> cartRepository, IRepository<Product> productRepository, IShoppingCartService shoppingCartService,
    IWorkContext workContext, IStoreContext storeContext, IEventPublisher eventPublisher) : Controller
{
    [HttpGet("cart", Name = "ShoppingCart")]
    public async Task<IActionResult> Cart()
    {
        var html = new StringBuilder("<h1>Shopping cart</h1>");
        // The rows come from IShoppingCartService for the current customer and store, not straight
        // from cartRepository; each row's product name is loaded by id and HTML-encoded.
        foreach (var item in await shoppingCartService.GetShoppingCartAsync(await workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id))
            html.Append($"<form method=\"post\" action=\"/cart/remove/{item.Id}\">{WebUtility.HtmlEncode((await productRepository.GetByIdAsync(item.ProductId)).Name)} " +
                $"x {item.Quantity} <button>Remove</button></form>");
        return View("Store", html.Append("<p><a href=\"/checkout\">Checkout</a></p>").ToString());
    }

    /// <summary>
    /// quantity is 1 when the form does not post it. Neither the product id nor the quantity is
    /// checked before the item is stored.
    /// </summary>
    [HttpPost("addproducttocart/{productId:int}")]
    public async Task<IActionResult> AddProductToCart(int productId, int quantity = 1)
    {
        var item = new ShoppingCartItem
        {
            StoreId = (await storeContext.GetCurrentStoreAsync()).Id,
            CustomerId = (await workContext.GetCurrentCustomerAsync()).Id,
            ProductId = productId,
            Quantity = quantity,
            ShoppingCartType = ShoppingCartType.ShoppingCart,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };
        await cartRepository.InsertAsync(item);
        // The insert runs before the publish, so consumers of EntityInsertedEvent find the item
        // already stored.
        await eventPublisher.PublishAsync(new EntityInsertedEvent<ShoppingCartItem>(item));
        // Redirecting to /cart after the POST means a browser reload repeats the GET, not the
        // insert.
        return Redirect("/cart");
    }

    [HttpPost("cart/remove/{id:int}")]
    public async Task<IActionResult> RemoveItem(int id)
    {
        var item = await cartRepository.GetByIdAsync(id);
        // An unknown id just returns to the cart, with nothing deleted and no event.
        if (item == null)
            return Redirect("/cart");
        await cartRepository.DeleteAsync(item);
        await eventPublisher.PublishAsync(new EntityDeletedEvent<ShoppingCartItem>(item));
        return Redirect("/cart");
    }
}

public class CheckoutController(IRepository<ShoppingCartItem> cartRepository, IRepository<Product> productRepository, IRepository<Order> orderRepository,
    IRepository<OrderItem> orderItemRepository, IShoppingCartService shoppingCartService, IWorkContext workContext, IStoreContext storeContext, IEventPublisher eventPublisher) : Controller
{
    /// <summary>
    /// Flat shipping charge added once to every order total in Confirm.
    /// </summary>
    public const decimal Shipping = 5m;

    [HttpGet("checkout")]
    public IActionResult Index() => View("Store", "<h1>Checkout</h1><form method=\"post\" action=\"/checkout/confirm\">" +
        "<label><input type=\"checkbox\" name=\"paid\" value=\"true\" /> pay now</label> <button>Confirm order</button></form>");

    /// <summary>
    /// Places the order of the cart; the cart is then emptied, as nopCommerce does after placing an order
    /// </summary>
    [HttpPost("checkout/confirm")]
    public async Task<IActionResult> Confirm(bool paid = false)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var storeId = (await storeContext.GetCurrentStoreAsync()).Id;
        var cart = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);
        // An empty cart creates no order and publishes no events.
        if (!cart.Any())
            return Redirect("/cart");
        // A customer without a billing address gets BillingAddressId 0. PaymentStatus follows the
        // "paid" checkbox, which posts "true" only when ticked and otherwise leaves the parameter
        // at its default of false.
        var order = new Order
        {
            StoreId = storeId,
            CustomerId = customer.Id,
            BillingAddressId = customer.BillingAddressId ?? 0,
            OrderStatus = OrderStatus.Pending,
            PaymentStatus = paid ? PaymentStatus.Paid : PaymentStatus.Pending,
            CreatedOnUtc = DateTime.UtcNow
        };
        // The order is inserted before its items, whose OrderId is taken from order.Id.
        await orderRepository.InsertAsync(order);
        foreach (var item in cart)
        {
            // Prices come from the product as it is now, not from anything stored with the cart
            // item.
            var product = await productRepository.GetByIdAsync(item.ProductId);
            // No tax is applied: both line totals are price times quantity, so a product at 10.00
            // with quantity 3 gives UnitPriceInclTax 10.00 and PriceInclTax and PriceExclTax of
            // 30.00.
            await orderItemRepository.InsertAsync(new OrderItem
            {
                OrderId = order.Id, ProductId = product.Id, Quantity = item.Quantity, UnitPriceInclTax = product.Price,
                PriceInclTax = product.Price * item.Quantity, PriceExclTax = product.Price * item.Quantity, OriginalProductCost = product.ProductCost
            });
            // Example: lines of 10.00 x 3 and 4.00 x 1 build a subtotal of 34.00, and the next
            // step makes OrderTotal 39.00.
            order.OrderSubtotalInclTax += product.Price * item.Quantity;
        }
        order.OrderTotal = order.OrderSubtotalInclTax + Shipping;

        // The events are published only after the totals are set, so consumers see them.
        // OrderPaidEvent follows OrderPlacedEvent and only when the order was paid at checkout.
        await eventPublisher.PublishAsync(new OrderPlacedEvent(order));
        if (paid)
            await eventPublisher.PublishAsync(new OrderPaidEvent(order));

        // The cart is emptied after the order events, so consumers handling them still find the
        // items stored. Each removed item gets its own EntityDeletedEvent, as in RemoveItem.
        foreach (var item in cart)
        {
            await cartRepository.DeleteAsync(item);
            await eventPublisher.PublishAsync(new EntityDeletedEvent<ShoppingCartItem>(item));
        }

        // Shop.PlaceOrderAsync reads the order id back from this "Order N placed" heading.
        return View("Store", $"<h1>Order {order.Id} placed</h1>");
    }
}

public class NewsletterController(IRepository<NewsLetterSubscription> subscriptionRepository, IStoreContext storeContext, IEventPublisher eventPublisher) : Controller
{
    /// <summary>
    /// Matches the exact email within one store and returns the first hit, or null when there is
    /// none.
    /// </summary>
    private NewsLetterSubscription GetSubscription(string email, int storeId) =>
        subscriptionRepository.Table.FirstOrDefault(s => s.Email == email && s.StoreId == storeId);

    [HttpPost("newsletter/subscribe")]
    public async Task<IActionResult> Subscribe(string email)
    {
        var storeId = (await storeContext.GetCurrentStoreAsync()).Id;
        var subscription = GetSubscription(email, storeId);
        // A new address gets a stored row. A known one is reused, so subscribing twice keeps one
        // row but publishes EmailSubscribedEvent both times.
        if (subscription == null)
            await subscriptionRepository.InsertAsync(subscription = new NewsLetterSubscription { Email = email, StoreId = storeId, CreatedOnUtc = DateTime.UtcNow });
        // Active is set after the insert, on the same object the event carries.
        subscription.Active = true;
        await eventPublisher.PublishAsync(new EmailSubscribedEvent(subscription));
        return View("Store", $"<p>{WebUtility.HtmlEncode(email)} subscribed</p>");
    }

    [HttpPost("newsletter/unsubscribe")]
    public async Task<IActionResult> Unsubscribe(string email)
    {
        var subscription = GetSubscription(email, (await storeContext.GetCurrentStoreAsync()).Id);
        // An address never subscribed in this store gives 404 and no event.
        if (subscription == null)
            return NotFound();
        subscription.Active = false;
        await eventPublisher.PublishAsync(new EmailUnsubscribedEvent(subscription));
        return View("Store", $"<p>{WebUtility.HtmlEncode(email)} unsubscribed</p>");
    }
}

/// <summary>
/// Prefixes every action template below, so "Plugin/List" is served at /Admin/Plugin/List.
/// </summary>
[Route("Admin")]
public class AdminController(PluginList pluginList, StoreContext storeContext, IRepository<Order> orderRepository, IRepository<Log> logRepository,
    IEventPublisher eventPublisher) : Controller
{
    [HttpGet("Plugin/List")]
    public IActionResult PluginList()
    {
        var descriptor = pluginList.Descriptor;
        // An installed plugin shows a Configure link and an Uninstall form; otherwise only Install
        // is offered. The link's id "configure" is what the tests search for to find the
        // configuration URL.
        var html = $"<h1>Plugins</h1><p>{WebUtility.HtmlEncode(descriptor.FriendlyName)} ({descriptor.SystemName}, {descriptor.Group}, {descriptor.Version}) " +
            (descriptor.Installed
                ? $"<a id=\"configure\" href=\"{pluginList.Create(HttpContext.RequestServices).GetConfigurationPageUrl()}\">Configure</a> <form method=\"post\" action=\"/Admin/Plugin/Uninstall\"><button>Uninstall</button></form>"
                : "<form method=\"post\" action=\"/Admin/Plugin/Install\"><button>Install</button></form>") + "</p>";
        return View("Admin", html);
    }

    [HttpPost("Plugin/Install")]
    public async Task<IActionResult> Install()
    {
        // The plugin is created from this request's services. Installed is flipped only after
        // InstallAsync returns, so an exception leaves the flag unchanged.
        await pluginList.Create(HttpContext.RequestServices).InstallAsync();
        pluginList.Descriptor.Installed = true;
        return Redirect("/Admin/Plugin/List");
    }

    [HttpPost("Plugin/Uninstall")]
    public async Task<IActionResult> Uninstall()
    {
        await pluginList.Create(HttpContext.RequestServices).UninstallAsync();
        pluginList.Descriptor.Installed = false;
        return Redirect("/Admin/Plugin/List");
    }

    [HttpPost("Setting/ChangeStoreScopeConfiguration")]
    public IActionResult ChangeStoreScopeConfiguration(int storeId, string returnUrl)
    {
        // Writes the scope on the concrete StoreContext rather than through IStoreContext.
        // LocalRedirect throws for a returnUrl that is not local, and a missing one falls back to
        // the plugin list.
        storeContext.ActiveStoreScopeConfiguration = storeId;
        return LocalRedirect(returnUrl ?? "/Admin/Plugin/List");
    }

    [HttpGet("SystemWarning")]
    public async Task<IActionResult> SystemWarning()
    {
        // The event starts with an empty SystemWarnings list. Consumers add to it while it is
        // published, and the page then renders whatever they added.
        var systemWarnings = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(systemWarnings);
        // Each warning's Level becomes the paragraph's class. Text is HTML-encoded unless the
        // warning sets DontEncode.
        return View("Admin", "<h1>System warnings</h1>" + string.Concat(systemWarnings.SystemWarnings.Select(warning =>
            $"<p class=\"{warning.Level}\">{(warning.DontEncode ? warning.Text : WebUtility.HtmlEncode(warning.Text))}</p>")));
    }

    [HttpGet("Log")]
    public IActionResult Log() => View("Admin", "<h1>Log</h1>" + string.Concat(logRepository.Table.OrderByDescending(log => log.Id).Select(log =>
        $"<h2>{log.LogLevel}: {WebUtility.HtmlEncode(log.ShortMessage)}</h2><pre>{WebUtility.HtmlEncode(log.FullMessage)}</pre>")));

    [HttpGet("Order/List")]
    public IActionResult OrderList() => View("Admin", "<h1>Orders</h1>" + string.Concat(orderRepository.Table.Where(order => !order.Deleted).Select(order =>
        $"<form method=\"post\">Order {order.Id}: {order.OrderStatus}, {order.PaymentStatus}, {order.OrderTotal:0.00} " +
        string.Concat(new[] { "MarkAsPaid", "Complete", "Cancel", "Delete" }.Select(action => $"<button formaction=\"/Admin/Order/{action}/{order.Id}\">{action}</button> ")) + "</form>")));

    [HttpPost("Order/MarkAsPaid/{id:int}")]
    public async Task<IActionResult> MarkAsPaid(int id)
    {
        var order = await orderRepository.GetByIdAsync(id);
        // There is no check of the current status, so marking an order paid again publishes
        // OrderPaidEvent again.
        order.PaymentStatus = PaymentStatus.Paid;
        await eventPublisher.PublishAsync(new OrderPaidEvent(order));
        return Redirect("/Admin/Order/List");
    }

    [HttpPost("Order/Complete/{id:int}")]
    public Task<IActionResult> Complete(int id) => ChangeOrderStatusAsync(id, OrderStatus.Complete);

    [HttpPost("Order/Cancel/{id:int}")]
    public Task<IActionResult> Cancel(int id) => ChangeOrderStatusAsync(id, OrderStatus.Cancelled);

    private async Task<IActionResult> ChangeOrderStatusAsync(int id, OrderStatus orderStatus)
    {
        var order = await orderRepository.GetByIdAsync(id);
        // The old status is read before it is overwritten because OrderStatusChangedEvent carries
        // both; moving a Pending order to Complete publishes previous status Pending.
        var previousOrderStatus = order.OrderStatus;
        order.OrderStatus = orderStatus;
        await eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previousOrderStatus));
        return Redirect("/Admin/Order/List");
    }

    [HttpPost("Order/Delete/{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        var order = await orderRepository.GetByIdAsync(id);
        // The row is flagged Deleted rather than removed, which is what hides it from OrderList,
        // and EntityDeletedEvent is still published for it.
        order.Deleted = true;
        await eventPublisher.PublishAsync(new EntityDeletedEvent<Order>(order));
        return Redirect("/Admin/Order/List");
    }
}
