using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Xunit;

namespace Tests;

/// <summary>
/// Admin bulk jobs: upload all subscriptions, upload all orders
/// </summary>
public class UploadTests
{
    /// <summary>
    /// Both upload actions live under the settings page's URL.
    /// </summary>
    private const string UploadSubscriptions = Shop.SettingsUrl + "UploadAllSubscriptions";
    private const string UploadOrders = Shop.SettingsUrl + "UploadAllOrders";

    /// <summary>
    /// Subscriptions are inserted active, in store 1 and created now, so the default upload picks
    /// them up.
    /// </summary>
    private static Task InsertSubscribersAsync(Shop shop, params string[] emails) =>
        shop.InsertAsync(emails.Select(email => new NewsLetterSubscription { Email = email, Active = true, StoreId = 1, CreatedOnUtc = DateTime.UtcNow }).ToArray());

    [Fact]
    public async Task UploadAllSubscriptionsPutsTheActiveSubscribersOnTheMappedList()
    {
        await using var shop = await Shop.StartAsync();
        await InsertSubscribersAsync(shop, "bob@example.com");
        // Leaving Active unset makes this subscription inactive, so the count is 2: bob and jane.
        await shop.InsertAsync(new NewsLetterSubscription { Email = "gone@example.com", StoreId = 1, CreatedOnUtc = DateTime.UtcNow });

        var page = await shop.PostAsync(UploadSubscriptions, ("UploadPurchaseFilter", "Any"));

        Assert.Equal("success: 2 of 2 subscribers uploaded.", Shop.Notices(page).Split('\n')[0]);
        // Profiles come back in no fixed order, so they are sorted before comparing.
        Assert.Equal(["bob@example.com", "jane.doe@example.com"], (await shop.ProfilesAsync(shop.NewsletterListId)).Order());
        // The upload must also write an Information log entry carrying the success and failure
        // counts.
        Assert.Contains(shop.Service<IRepository<Log>>().Table, log => log.LogLevel == LogLevel.Information &&
            log.ShortMessage == "2 subscribers successfully updated. 0 subscribers not updated." && log.FullMessage.Contains("Subscribers found: 2"));
    }

    [Fact]
    public async Task TheFiltersChooseTheSubscribersAndTheTargetList()
    {
        await using var shop = await Shop.StartAsync();
        await shop.InsertAsync(
            new Customer { Email = "buyer@example.com", Active = true, LastActivityDateUtc = new DateTime(2026, 1, 10) },
            new Customer { Email = "inactive@example.com", LastActivityDateUtc = new DateTime(2025, 6, 1) });
        await shop.InsertAsync(new Order { CustomerId = 2, OrderStatus = OrderStatus.Complete });
        await shop.InsertAsync(
            new NewsLetterSubscription { Email = "buyer@example.com", Active = true, StoreId = 1, CreatedOnUtc = new DateTime(2026, 1, 5) },
            new NewsLetterSubscription { Email = "inactive@example.com", Active = true, StoreId = 1, CreatedOnUtc = new DateTime(2025, 5, 1) },
            new NewsLetterSubscription { Email = "reader@example.com", Active = true, StoreId = 1, CreatedOnUtc = new DateTime(2026, 2, 1) });

        // Each call creates a fresh target list, so every filter combination is judged on its own
        // profiles.
        async Task<IEnumerable<string>> UploadAsync(params (string Name, string Value)[] filters)
        {
            var listId = await shop.CreateListAsync("Target");
            await shop.PostAsync(UploadSubscriptions, filters.Append(("UploadTargetListId", listId)).ToArray());
            return (await shop.ProfilesAsync(listId)).Order();
        }

        // Only buyer's subscription was created in January 2026; reader's comes later and
        // inactive's earlier.
        Assert.Equal(["buyer@example.com"], await UploadAsync(("UploadCreatedFrom", "2026-01-01"), ("UploadCreatedTo", "2026-01-31")));
        Assert.Equal(["buyer@example.com", "jane.doe@example.com"], await UploadAsync(("UploadOnlyActiveCustomers", "true")));
        Assert.Equal(["buyer@example.com"], await UploadAsync(("UploadLastActivityFrom", "2026-01-01"), ("UploadLastActivityTo", "2026-01-31")));
        Assert.Equal(["buyer@example.com"], await UploadAsync(("UploadPurchaseFilter", "WithCompletedOrders")));
        // Subscribers without any customer record, such as reader, still count as having no
        // completed orders.
        Assert.Equal(["inactive@example.com", "jane.doe@example.com", "reader@example.com"], await UploadAsync(("UploadPurchaseFilter", "WithoutCompletedOrders")));
    }

    [Fact]
    public async Task InvalidEmailsAreSkippedAndCounted()
    {
        await using var shop = await Shop.StartAsync();
        // The malformed address is counted in the total of 2 but never sent.
        await InsertSubscribersAsync(shop, "not-an-email");

        var notices = Shop.Notices(await shop.PostAsync(UploadSubscriptions));

        Assert.Contains("1 of 2 subscribers uploaded.\n1 invalid e-mails skipped.\nStore 1: 1 invalid email(s) skipped. Examples: not-an-email", notices);
        Assert.Equal(["jane.doe@example.com"], await shop.ProfilesAsync(shop.NewsletterListId));
    }

    [Fact]
    public async Task NoMatchingSubscriberOrADisabledStoreGivesAWarning()
    {
        await using var shop = await Shop.StartAsync();

        // A creation date far in the future matches nobody, which gives a warning and no upload.
        Assert.Equal("warning: No subscribers were found.", Shop.Notices(await shop.PostAsync(UploadSubscriptions, ("UploadCreatedFrom", "2030-01-01"))).Split('\n')[0]);

        await shop.ConfigureAsync(("Enabled", "false"));
        // A disabled store still counts its subscriber in the total, then reports it as skipped.
        Assert.Contains("warning: 0 of 1 subscribers uploaded.\nStore 1: 1 subscriber(s) skipped, Klaviyo integration is disabled.", Shop.Notices(await shop.PostAsync(UploadSubscriptions)));
    }

    [Fact]
    public async Task AKlaviyoErrorShowsInTheNoticeAsKlaviyoErrorParserDescribesIt()
    {
        await using var shop = await Shop.StartAsync();

        // The target list id does not exist, so Klaviyo's not-found error is passed into the
        // notice.
        var notices = Shop.Notices(await shop.PostAsync(UploadSubscriptions, ("UploadTargetListId", "GONE")));

        Assert.Contains("error: 0 of 1 subscribers uploaded.\n1 subscribers failed.\nStore 1: 1 email(s) failed. Not found. A list with id GONE does not exist.", notices);
    }

    [Fact]
    public void KlaviyoErrorParserNamesTheEmailThatTheErrorPointsTo()
    {
        // A batch of two profiles, where index 1 is b@example.
        var batch = new[] { "a@example.com", "b@example" }.Select(email => new KlaviyoSubscriptionProfileData { Attributes = { Email = email } }).ToList();

        // The first error points at /data/1, which resolves to batch[1], so its email is appended
        // after title and detail; the second points at index 7, outside the batch, and has only a
        // code, so just "invalid" is shown; errors are joined with "; ".
        var description = KlaviyoErrorParser.Describe("Error: {\"errors\":[{\"code\":\"invalid\",\"title\":\"Invalid input.\",\"detail\":\"Invalid email address: b@example\"," +
            "\"source\":{\"pointer\":\"/data/1/attributes/email\"}},{\"code\":\"invalid\",\"source\":{\"pointer\":\"/data/7/attributes/email\"}}]}", batch);

        Assert.Equal("Invalid input. Invalid email address: b@example (email: b@example); invalid", description);
    }

    [Fact]
    public async Task MoreThanAThousandSubscribersGoInBatchesOfAThousand()
    {
        await using var shop = await Shop.StartAsync();
        // Debug info enables the log file that records batch sizes; clearing it first means only
        // this upload's entries are checked.
        await shop.ConfigureAsync(("showDebugInfo", "true"));
        await shop.GetAsync(Shop.SettingsUrl + "ClearLogFile");
        // 1000 inserted plus jane make 1001, which splits into one batch of 1000 and one of 1.
        await InsertSubscribersAsync(shop, Enumerable.Range(1, 1000).Select(number => $"reader{number}@example.com").ToArray());

        Assert.Contains("success: 1001 of 1001 subscribers uploaded.", Shop.Notices(await shop.PostAsync(UploadSubscriptions)));

        Assert.Equal(1001, (await shop.ProfilesAsync(shop.NewsletterListId)).Count);
        var log = await shop.GetAsync(Shop.SettingsUrl + "GetLogFile");
        Assert.Contains("Batch=1000", log);
        // Normalizing line endings lets "Batch=1\n" match on any platform without also matching
        // "Batch=1000".
        Assert.Contains("Batch=1\n", log.ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task UploadAllOrdersSendsTheCompletedOrdersWithTheirProducts()
    {
        await using var shop = await Shop.StartAsync();
        await shop.ConfigureAsync(("SendPlacedOrderWhenOrderPlaced", "false"));
        // Two orders are placed but only the first is completed, so the upload reports 1 of 1.
        var completed = await shop.PlaceOrderAsync(false, 1, 2);
        await shop.PlaceOrderAsync(false, 1);
        await shop.PostAsync($"/Admin/Order/Complete/{completed}");

        var notices = Shop.Notices(await shop.PostAsync(UploadOrders));

        Assert.Equal("success: 1 of 1 orders uploaded.", notices.Split('\n')[0]);
        // The Added to Cart events come from placing the orders and are not part of the upload.
        var events = (await shop.EventsAsync()).Where(e => e.Metric != "Added to Cart").ToList();
        Assert.Equal(["Placed Order", "Ordered Product", "Ordered Product"], events.Select(e => e.Metric));
        Assert.All(events, e => Assert.Equal(completed.ToString(), (string)e.Attributes["properties"]["OrderId"]));
    }

    [Fact]
    public async Task MoreThanFiveHundredOrdersGiveTheCouldWarningAndUploadNothing()
    {
        await using var shop = await Shop.StartAsync();
        // 501 completed orders exceed the 500 cap, so the whole upload is refused and no event is
        // sent.
        await shop.InsertAsync(Enumerable.Range(1, 501).Select(_ => new Order { CustomerId = 1, BillingAddressId = 1, StoreId = 1, OrderStatus = OrderStatus.Complete }).ToArray());

        var notices = Shop.Notices(await shop.PostAsync(UploadOrders));

        Assert.Equal("warning: Could not upload: more than 500 orders (501) in the range. Narrow the dates.", notices.Split('\n')[0]);
        Assert.Empty(await shop.EventsAsync());
    }

    [Fact]
    public async Task OrdersWithoutEmailOrPhoneOrOfADisabledStoreAreSkipped()
    {
        await using var shop = await Shop.StartAsync();
        // The new address has no email or phone and becomes address 2, which the order below uses
        // as billing address.
        await shop.InsertAsync(new Address { FirstName = "No", LastName = "Contact" });
        await shop.InsertAsync(new Order { CustomerId = 1, BillingAddressId = 2, StoreId = 1, OrderStatus = OrderStatus.Complete });

        Assert.Contains("warning: 0 of 1 orders uploaded.\n1 orders without e-mail or phone skipped.\nStore 1 Order 1: Invalid/empty email. Skipped.",
            Shop.Notices(await shop.PostAsync(UploadOrders)));

        await shop.ConfigureAsync(("Enabled", "false"));
        // With the plugin disabled, the store's orders in range are skipped as a group.
        Assert.Contains("Store 1: 1 orders in range skipped. Plugin disabled.", Shop.Notices(await shop.PostAsync(UploadOrders)));
        Assert.Empty(await shop.EventsAsync());
    }

    [Fact]
    public async Task KlaviyosRefusalOfTheKeyComesBackInTheNotice()
    {
        await using var shop = await Shop.StartAsync();
        await shop.InsertAsync(new Order { CustomerId = 1, BillingAddressId = 1, StoreId = 1, OrderStatus = OrderStatus.Complete });
        // A wrong private key makes Klaviyo reject the request, and that message comes back per
        // order.
        await shop.ConfigureAsync(("PrivateApiKey", "pk_wrong"));

        Assert.Contains("error: 0 of 1 orders uploaded.\n1 orders failed.\nStore 1 Order 1: Incorrect authentication credentials. Missing or invalid private key.",
            Shop.Notices(await shop.PostAsync(UploadOrders)));
    }
}
