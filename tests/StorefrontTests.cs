using System.Text.Json.Nodes;
using Nop.Core.Domain.Common;
using Nop.Data;
using Xunit;

namespace Tests;

/// <summary>
/// Storefront jobs: tracking script, orders, newsletter and cart reach Klaviyo
/// </summary>
public class StorefrontTests
{
    /// <summary>
    /// Reduces the recorded events to their metric names, keeping the order EventsAsync returns, so
    /// tests can compare whole sequences.
    /// </summary>
    private static async Task<List<string>> MetricsAsync(Shop shop) => (await shop.EventsAsync()).Select(e => e.Metric).ToList();

    [Fact]
    public async Task StorePagesRenderTheLicenceMessageWhileTheTrialIsExpired_NothingWhenDisabledOrWithoutKey()
    {
        await using var shop = await Shop.StartAsync();

        foreach (var url in new[] { "/blue-mug", "/cart", "/checkout" })
        {
            // A freshly started shop renders only the licence message, so each page must carry
            // exactly one script block and it must start with that message.
            var script = Assert.Single(Shop.ScriptBlocks(await shop.GetAsync(url)));
            Assert.StartsWith(" console.log('Klaviyo Connector: the trial period has expired", script);
            // The block is also executed, so it has to be runnable JavaScript and not just text
            // with the right start.
            Shop.RunJavaScript(script);
        }

        // An empty public key alone is enough to suppress every script block.
        await shop.ConfigureAsync(("PublicApiKey", ""));
        Assert.Empty(Shop.ScriptBlocks(await shop.GetAsync("/blue-mug")));
        await shop.ConfigureAsync(("Enabled", "false"));
        Assert.Empty(Shop.ScriptBlocks(await shop.GetAsync("/blue-mug")));
    }

    [Fact]
    public async Task BehindTheLicenceCheckTheScriptsIdentifyTheCustomerAndTrackTheViewedProductAndTheCheckout()
    {
        await using var shop = await Shop.StartAsync();
        // Keying products by Sku is why ProductID below equals the SKU "MUG-BLUE" and not the
        // numeric id.
        await shop.ConfigureAsync(("ProductKey", "Sku"));
        // Two of product 1 in the cart give the checkout value 25, which is 2 × 12.5.
        await shop.PostAsync("/addproducttocart/1", ("quantity", "2"));

        // The prelude defines klaviyo.identify and _learnq.push as stubs that append each call to
        // an array; the page's blocks run after it and the last line prints that array as JSON,
        // giving identify, Viewed Product and Checkout Started in that order.
        var calls = JsonNode.Parse(Shop.RunJavaScript(
            "var calls = []; var klaviyo = { identify: function (p) { calls.push(['identify', p]); } }; var _learnq = { push: function (c) { calls.push(c); } };\n" +
            string.Join("\n", Shop.ScriptBlocks(await shop.GetAsync("/try/scripts/1"))) + "\nconsole.log(JSON.stringify(calls));")).AsArray();

        // calls[0] is ['identify', profile], so index 1 is the profile object.
        Assert.Equal(("jane.doe@example.com", "Jane"), ((string)calls[0][1]["$email"], (string)calls[0][1]["$first_name"]));
        // Each pushed command is an array whose index 1 holds the metric name and index 2 its
        // properties.
        var viewed = calls[1][2];
        Assert.Equal("Viewed Product", (string)calls[1][1]);
        Assert.Equal(("Blue Mug", "MUG-BLUE", "MUG-BLUE", "Kitchen", "Potter & Sons", 12.5m, 12.5m),
            ((string)viewed["ProductName"], (string)viewed["ProductID"], (string)viewed["SKU"], (string)viewed["Categories"], (string)viewed["Brand"], (decimal)viewed["Price"], (decimal)viewed["CompareAtPrice"]));
        Assert.EndsWith("/blue-mug", (string)viewed["URL"]);
        Assert.EndsWith("/images/thumbs/0000001_blue-mug.jpeg", (string)viewed["ImageURL"]);
        var checkout = calls[2][2];
        Assert.Equal(("Checkout Started", 25m, "Blue Mug", "MUG-BLUE", 2), ((string)calls[2][1], (decimal)checkout["$value"],
            (string)checkout["ItemNames"][0], (string)checkout["Items"][0]["ProductID"], (int)checkout["Items"][0]["Quantity"]));
        Assert.EndsWith("/cart", (string)checkout["CheckoutURL"]);
    }

    [Fact]
    public async Task PlacedOrderAndOneOrderedProductPerItemArriveWhenTheOrderIsPlaced()
    {
        await using var shop = await Shop.StartAsync();

        // Placing an order with products 1 and 2 yields one Placed Order plus one Ordered Product
        // per item.
        var orderId = await shop.PlaceOrderAsync(false, 1, 2);
        await shop.PostAsync("/checkout/confirm");

        // Placing an order first adds its products to the cart, which records Added to Cart; those
        // are filtered out here.
        var events = (await shop.EventsAsync()).Where(e => e.Metric != "Added to Cart").ToList();
        Assert.Equal(["Placed Order", "Ordered Product", "Ordered Product"], events.Select(e => e.Metric));
        Assert.Equal((orderId.ToString(), 25.5m, "jane.doe@example.com"), ((string)events[0].Attributes["properties"]["OrderId"],
            (decimal)events[0].Attributes["value"], (string)events[0].Attributes["profile"]["data"]["attributes"]["email"]));
        // The Ordered Product events follow the order's items in product order.
        Assert.Equal(["1", "2"], events.Skip(1).Select(e => (string)e.Attributes["properties"]["ProductID"]));
    }

    [Fact]
    public async Task WithPlacedOrderOnPaymentTheEventsArriveWhenTheOrderIsPaid()
    {
        await using var shop = await Shop.StartAsync();
        // With this setting off, the order events wait for payment instead of being sent at
        // placement.
        await shop.ConfigureAsync(("SendPlacedOrderWhenOrderPlaced", "false"));

        var orderId = await shop.PlaceOrderAsync(false, 1);
        Assert.DoesNotContain("Placed Order", await MetricsAsync(shop));

        await shop.PostAsync($"/Admin/Order/MarkAsPaid/{orderId}");
        // Skip(1) drops the Added to Cart event recorded while the order was placed.
        Assert.Equal(["Placed Order", "Ordered Product"], (await MetricsAsync(shop)).Skip(1));

        await shop.PlaceOrderAsync(true, 2);
        // The second order is placed with the true flag and reaches Placed Order without a
        // MarkAsPaid call, bringing the count to 2.
        Assert.Equal(2, (await MetricsAsync(shop)).Count(metric => metric == "Placed Order"));
    }

    /// <summary>
    /// The same one-mug order is placed each time; only the configured revenue amount changes, and
    /// SubTotal matches the 12.5 mug price.
    /// </summary>
    [Theory]
    [InlineData("OrderTotal", 17.5)]
    [InlineData("SubTotal", 12.5)]
    [InlineData("NetProfit", 7.5)]
    public async Task TheOrderValueFollowsTheRevenueAmount(string revenueAmount, decimal value)
    {
        await using var shop = await Shop.StartAsync();
        await shop.ConfigureAsync(("RevenueAmount", revenueAmount));

        await shop.PlaceOrderAsync(false, 1);

        Assert.Equal(value, (decimal)(await shop.EventsAsync()).Single(e => e.Metric == "Placed Order").Attributes["value"]);
    }

    [Fact]
    public async Task AnOrderWithoutEmailOrPhoneIsSkipped()
    {
        await using var shop = await Shop.StartAsync();
        // Single also asserts that the seeded shop holds exactly one address; its email and phone
        // are cleared before the order is placed.
        var address = shop.Service<IRepository<Address>>().Table.Single();
        (address.Email, address.PhoneNumber) = (null, null);

        await shop.PlaceOrderAsync(false, 1);

        Assert.DoesNotContain("Placed Order", await MetricsAsync(shop));
    }

    [Fact]
    public async Task CancellingOrDeletingAnOrderSendsCancelledOrder()
    {
        await using var shop = await Shop.StartAsync();
        await shop.ConfigureAsync(("SendPlacedOrderWhenOrderPlaced", "false"));
        var cancelled = await shop.PlaceOrderAsync(false, 1);
        var deleted = await shop.PlaceOrderAsync(false, 2);

        // The first order is completed and then cancelled, the second deleted outright; both must
        // produce Cancelled Order, in that sequence.
        await shop.PostAsync($"/Admin/Order/Complete/{cancelled}");
        await shop.PostAsync($"/Admin/Order/Cancel/{cancelled}");
        await shop.PostAsync($"/Admin/Order/Delete/{deleted}");

        Assert.Equal([cancelled.ToString(), deleted.ToString()], (await shop.EventsAsync()).Where(e => e.Metric == "Cancelled Order")
            .Select(e => (string)e.Attributes["properties"]["OrderId"]));
    }

    [Fact]
    public async Task NewsletterSubscriptionsFollowTheMappedList_NothingWithoutOne()
    {
        await using var shop = await Shop.StartAsync();

        await shop.PostAsync("/newsletter/subscribe", ("email", "new.reader@example.com"));
        Assert.Equal(["new.reader@example.com"], await shop.ProfilesAsync(shop.NewsletterListId));
        await shop.PostAsync("/newsletter/unsubscribe", ("email", "new.reader@example.com"));
        Assert.Empty(await shop.ProfilesAsync(shop.NewsletterListId));

        // Mapping the newsletter to "None" stops subscriptions from reaching any list.
        await shop.ConfigureAsync(("MapNewsSubscriptionListId", "None"));
        await shop.PostAsync("/newsletter/subscribe", ("email", "new.reader@example.com"));
        Assert.Empty(await shop.ProfilesAsync(shop.NewsletterListId));
    }

    [Fact]
    public async Task AddingSendsAddedToCart_RemovingOnTheCartPageSendsCheckoutStarted_RemovalAtCheckoutNothing()
    {
        await using var shop = await Shop.StartAsync();
        await shop.ConfigureAsync(("SendPlacedOrderWhenOrderPlaced", "false"));

        // No quantity is posted, so the cart line holds 1, as the Quantity assertion shows.
        await shop.PostAsync("/addproducttocart/2");
        var added = Assert.Single(await shop.EventsAsync());
        Assert.Equal(("Added to Cart", "Green Tea", 1, "jane.doe@example.com", "New York"), (added.Metric, (string)added.Attributes["properties"]["AddedItemProductName"],
            (int)added.Attributes["properties"]["Items"][0]["Quantity"], (string)added.Attributes["profile"]["data"]["attributes"]["email"],
            (string)added.Attributes["profile"]["data"]["attributes"]["location"]["region"]));
        // The phone number is checked with its leading + and country code.
        Assert.Equal("+12125550100", (string)added.Attributes["profile"]["data"]["attributes"]["phone_number"]);

        await shop.PostAsync("/cart/remove/1");
        await shop.PlaceOrderAsync(false, 1);

        // Removal on the cart page produces Checkout Started, while placing the order adds only
        // another Added to Cart, and no Placed Order because of the setting above.
        Assert.Equal(["Added to Cart", "Checkout Started", "Added to Cart"], await MetricsAsync(shop));
    }
}
