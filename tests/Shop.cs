/*
 * Starts the local Klaviyo API server, the licence server and the host example on loopback, each
 * on a free port, and links them through environment variables. Tests then use it for HTTP calls,
 * direct service access, and checks of what Klaviyo received. The two servers start first because
 * only then are their ports known; the variables must be set before the host is built. Tests run
 * one at a time because those variables are process-wide and each Shop rewrites them.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// A run of the host example with the plugin, the Klaviyo stand-in and the licence server stand-in, all on loopback
/// </summary>
public sealed class Shop : IAsyncDisposable
{
    /// <summary>
    /// The Klaviyo server accepts this key. The same key is the default private key on the
    /// configuration form and authorises this class's direct Klaviyo calls.
    /// </summary>
    public const string PrivateKey = "pk_test";
    public const string ConfigureUrl = "/Plugins/PerfectCookie/Configure";
    public const string SettingsUrl = "/Admin/KlaviyoConnectorSettings/";

    private WebApplication _klaviyo, _licenseServer, _host;

    public HttpClient Client { get; private set; }
    public HttpClient Klaviyo { get; private set; }
    public string NewsletterListId { get; private set; }

    public static async Task<Shop> StartAsync(bool configure = true)
    {
        var shop = new Shop();
        // Port 0 lets the OS pick a free port; Urls.Single() reads the bound address once the app
        // has started.
        shop._klaviyo = KlaviyoApiServer.Build(["--urls", "http://127.0.0.1:0", $"--KLAVIYO_PRIVATE_KEY={PrivateKey}"]);
        shop._licenseServer = LicenseServer.Build(["--urls", "http://127.0.0.1:0"]);
        await shop._klaviyo.StartAsync();
        await shop._licenseServer.StartAsync();
        Environment.SetEnvironmentVariable("KLAVIYO_API_URL", shop._klaviyo.Urls.Single() + "/api/");
        Environment.SetEnvironmentVariable("KLAVIYO_LICENSE_URL", shop._licenseServer.Urls.Single() + "/");

        var builder = KlaviyoHost.CreateBuilder(["--urls", "http://127.0.0.1:0"]);
        // Adds this test assembly's controllers, such as TryController, to the host.
        builder.Services.AddControllersWithViews().AddApplicationPart(typeof(Shop).Assembly);
        shop._host = KlaviyoHost.Configure(builder);
        await shop._host.StartAsync();

        shop.Client = new HttpClient { BaseAddress = new Uri(shop._host.Urls.Single()) };
        shop.Klaviyo = new HttpClient { BaseAddress = new Uri(shop._klaviyo.Urls.Single()) };
        shop.Klaviyo.DefaultRequestHeaders.Add("Authorization", $"Klaviyo-API-Key {PrivateKey}");
        // Gives the first store the host's real address with a trailing slash, which the
        // configuration page shows.
        shop.Service<IRepository<Nop.Core.Domain.Stores.Store>>().Table.First().Url = shop._host.Urls.Single() + "/";
        // The Newsletter list must exist before ConfigureAsync, whose defaults post its id.
        if (configure)
        {
            await shop.PostAsync("/Admin/Plugin/Install");
            shop.NewsletterListId = await shop.CreateListAsync("Newsletter");
            await shop.ConfigureAsync();
        }

        return shop;
    }

    /// <summary>
    /// Resolves from the host's root service provider, not from a request scope.
    /// </summary>
    public T Service<T>() => _host.Services.GetRequiredService<T>();

    public Task InsertAsync<TEntity>(params TEntity[] entities) where TEntity : BaseEntity => Service<IRepository<TEntity>>().InsertAsync(entities);

    public async Task<string> GetAsync(string url) => await (await Client.GetAsync(url)).Content.ReadAsStringAsync();

    /// <summary>
    /// Returns the body whatever the status. HttpClient follows redirects by default, so a POST
    /// answered with a redirect returns the target page fetched with GET.
    /// </summary>
    public async Task<string> PostAsync(string url, params (string Name, string Value)[] form) =>
        await (await Client.PostAsync(url, new FormUrlEncodedContent(form.Select(field => KeyValuePair.Create(field.Name, field.Value))))).Content.ReadAsStringAsync();

    /// <summary>
    /// Saves the configuration screen; the given fields replace the defaults
    /// </summary>
    public Task<string> ConfigureAsync(params (string Name, string Value)[] fields)
    {
        // Defaults for the configuration form. Each given field replaces the default of the same
        // name or is added, so ("PublicApiKey", "STORE2") replaces PUB123 and an override flag is
        // sent as a new field.
        var form = new Dictionary<string, string>
        {
            ["Enabled"] = "true", ["PublicApiKey"] = "PUB123", ["PrivateApiKey"] = PrivateKey, ["ProductKey"] = "Id", ["RevenueAmount"] = "OrderTotal",
            ["MapNewsSubscriptionListId"] = NewsletterListId, ["TrackStartedCheckoutOnCartPage"] = "true", ["SendPlacedOrderWhenOrderPlaced"] = "true"
        };
        foreach (var (name, value) in fields)
            form[name] = value;

        return PostAsync(ConfigureUrl, form.Select(field => (field.Key, field.Value)).ToArray());
    }

    /// <summary>
    /// Adds the products to the cart and confirms the order; returns the order's id
    /// </summary>
    public async Task<int> PlaceOrderAsync(bool paid, params int[] productIds)
    {
        // Each id is added once with the default quantity of 1.
        foreach (var productId in productIds)
            await PostAsync($"/addproducttocart/{productId}");

        // bool.ToString gives "True" or "False", which binds case-insensitively. The order id is
        // parsed from the "Order N placed" heading Confirm returns.
        return int.Parse(Regex.Match(await PostAsync("/checkout/confirm", ("paid", paid.ToString())), "Order (\\d+) placed").Groups[1].Value);
    }

    /// <summary>
    /// The notifications an admin page shows, as "type: message"
    /// </summary>
    public static string Notices(string page) =>
        string.Join("\n", Regex.Matches(page, "<div class=\"notification (\\w+)\">(.*?)</div>", RegexOptions.Singleline)
            .Select(match => $"{match.Groups[1].Value}: {System.Net.WebUtility.HtmlDecode(match.Groups[2].Value)}"));

    public async Task<string> CreateListAsync(string name)
    {
        // Posts a JSON:API list body straight to the Klaviyo server and returns the new list's
        // data id.
        var response = await Klaviyo.PostAsJsonAsync("/api/lists/", new { data = new { type = "list", attributes = new { name } } });
        return (string)(await response.Content.ReadFromJsonAsync<JsonNode>())["data"]["id"];
    }

    public async Task<List<string>> ProfilesAsync(string listId) =>
        (await Klaviyo.GetFromJsonAsync<JsonNode>($"/api/lists/{listId}/profiles/"))["data"].AsArray().Select(profile => (string)profile["attributes"]["email"]).ToList();

    /// <summary>
    /// The events Klaviyo received, as (metric name, attributes)
    /// </summary>
    public async Task<List<(string Metric, JsonNode Attributes)>> EventsAsync() =>
        (await Klaviyo.GetFromJsonAsync<JsonNode>("/api/events/"))["data"].AsArray()
            .Select(data => ((string)data["attributes"]["metric"]["data"]["attributes"]["name"], data["attributes"])).ToList();

    /// <summary>
    /// Runs JavaScript with node; a syntax error fails
    /// </summary>
    public static string RunJavaScript(string script)
    {
        // The ".js" suffix makes node run the file as a script.
        var file = Path.GetTempFileName() + ".js";
        File.WriteAllText(file, script);
        using var node = Process.Start(new ProcessStartInfo("node", file) { RedirectStandardOutput = true, RedirectStandardError = true });
        var output = node.StandardOutput.ReadToEnd();
        var error = node.StandardError.ReadToEnd();
        node.WaitForExit();
        // A non-zero exit fails the test with node's standard error as the message.
        Assert.True(node.ExitCode == 0, error);
        return output;
    }

    /// <summary>
    /// Singleline lets a script body span lines; each match yields the text between the tags.
    /// </summary>
    public static IEnumerable<string> ScriptBlocks(string html) =>
        Regex.Matches(html, "<script[^>]*>(.*?)</script>", RegexOptions.Singleline).Select(match => match.Groups[1].Value);

    public async ValueTask DisposeAsync()
    {
        // The host stops first, before the servers it calls.
        await _host.StopAsync();
        await _klaviyo.StopAsync();
        await _licenseServer.StopAsync();
    }
}

/// <summary>
/// Tries the scripts that sit behind the licence check, through IKlaviyoHelper in a request of the host
/// </summary>
public class TryController(IKlaviyoHelper klaviyoHelper) : Controller
{
    /// <summary>
    /// IdentifyScriptAsync's output is added as it is, while the other two scripts are wrapped in
    /// script tags.
    /// </summary>
    [HttpGet("try/scripts/{productId:int}")]
    public async Task<string> Scripts(int productId) =>
        await klaviyoHelper.IdentifyScriptAsync() + $"<script>{await klaviyoHelper.GetViewedProductScriptAsync(productId)}</script>" +
        $"<script>{await klaviyoHelper.GetCheckoutStartedScriptAsync()}</script>";
}
