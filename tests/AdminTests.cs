/*
 * xUnit tests that drive the host example over HTTP through Shop, then check repositories, stored
 * settings, page HTML and the notices Shop.Notices extracts. Each test starts its own Shop, by
 * default installed and configured with a Newsletter list, and disposes it at the end. The cases
 * cover install and uninstall, the configuration screen, saving under all-store and single-store
 * scope, the debug log file, the refused trial extension, system warnings and a rejected private
 * key.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MelveVo.Plugin.Misc.KlaviyoConnector;
using MelveVo.Plugin.Misc.KlaviyoConnector.Domain;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace Tests;

/// <summary>
/// Admin jobs: install, configuration screen, save, debug log, extend trial, system warnings
/// </summary>
public class AdminTests
{
    /// <summary>
    /// Store 0 gives the settings with no store override; a store id gives that store's view, which
    /// falls back to them where nothing is overridden.
    /// </summary>
    private static Task<KlaviyoConnectorSettings> SettingsAsync(Shop shop, int storeId = 0) =>
        shop.Service<ISettingService>().LoadSettingAsync<KlaviyoConnectorSettings>(storeId);

    [Fact]
    public async Task InstallAddsResourcesInEveryLanguageSettingsAndWidget_UninstallRemovesThem()
    {
        // configure: false leaves the plugin uninstalled, so this test can run the install itself.
        await using var shop = await Shop.StartAsync(configure: false);
        // A second language exists before install so resources are added for both. The German file
        // sits beside the English one only during install, and the finally block deletes it even
        // if install fails.
        await shop.InsertAsync(new Language { Name = "Deutsch", LanguageCulture = "de-DE" });
        var resources = shop.Service<IRepository<LocaleStringResource>>();
        var settingService = shop.Service<ISettingService>();
        var languagesFolder = Path.Combine(AppContext.BaseDirectory, "Plugins/PerfectCookie/Languages");
        var resourceNames = XDocument.Load(Path.Combine(languagesFolder, "Messages.en-US.nopres.xml"))
            .Descendants("LocaleResource").Select(resource => (string)resource.Attribute("Name")).ToList();
        const string publicApiKey = "Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.PublicApiKey";
        var germanFile = Path.Combine(languagesFolder, "Messages.de-DE.nopres.xml");
        File.WriteAllText(germanFile, $"<Language><LocaleResource Name=\"{publicApiKey}\"><Value>API-Schlüssel</Value></LocaleResource></Language>");

        try
        {
            await shop.PostAsync("/Admin/Plugin/Install");
        }
        finally
        {
            File.Delete(germanFile);
        }

        // Every resource name in the English file must appear once per language, so names missing
        // from the German file still get a row for German.
        Assert.Equal(resourceNames.Count * 2, resources.Table.Count(resource => resourceNames.Contains(resource.ResourceName)));
        // Rows are ordered by language id: English first, then the German value from the file
        // written above.
        Assert.Equal(["Public API key", "API-Schlüssel"], resources.Table.Where(resource => resource.ResourceName == publicApiKey).OrderBy(resource => resource.LanguageId).Select(resource => resource.ResourceValue));
        var settings = await SettingsAsync(shop);
        // Install stores RevenueAmount for store 0, leaves the plugin disabled and activates its
        // widget.
        Assert.True(await settingService.SettingExistsAsync(settings, s => s.RevenueAmount, 0));
        Assert.False(settings.Enabled);
        Assert.Contains("MelveVo.PerfectCookie", (await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);

        await shop.PostAsync("/Admin/Plugin/Uninstall");

        // After uninstall not a single resource row remains, and the setting and the widget name
        // are gone too.
        Assert.Empty(resources.Table);
        Assert.False(await settingService.SettingExistsAsync(settings, s => s.RevenueAmount, 0));
        Assert.Empty((await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);
    }

    [Fact]
    public async Task ConfigurationScreenShowsSettingsKlaviyoListsChoicesAndLicence()
    {
        await using var shop = await Shop.StartAsync();
        // Twelve extra lists plus Newsletter; "List 12" must still reach the drop-down.
        for (var list = 1; list <= 12; list++)
            await shop.CreateListAsync($"List {list}");

        // The URL is read from the plugin list's Configure link, so the test also covers the
        // plugin's configuration page URL.
        var configurationUrl = Regex.Match(await shop.GetAsync("/Admin/Plugin/List"), "id=\"configure\" href=\"([^\"]+)\"").Groups[1].Value;
        var page = await shop.GetAsync(configurationUrl);

        Assert.Contains("<label for=\"PublicApiKey\">Public API key</label>", page);
        Assert.Contains("value=\"PUB123\"", page);
        Assert.Contains("<option value=\"None\">None</option>", page);
        Assert.Contains($"<option selected=\"selected\" value=\"{shop.NewsletterListId}\">Newsletter</option>", page);
        Assert.Contains(">List 12</option>", page);
        Assert.Contains("<option value=\"ManufacturerPartNumber\">Manufacturer Part Number</option>", page);
        Assert.Contains("<option value=\"NetProfit\">Net Profit</option>", page);
        Assert.Contains("<option value=\"WithCompletedOrders\">With Completed Orders</option>", page);
        // The licence server refuses every request, so the status reads TrialExpired and an error
        // notice is shown.
        Assert.Contains("<td id=\"license-status\">TrialExpired</td>", page);
        // Shop sets the store's Url to the host address, which the licence table shows.
        Assert.Contains($"<td>{shop.Client.BaseAddress}</td>", page);
        Assert.Contains("error: Klaviyo Connector: the trial period has expired", Shop.Notices(page));
    }

    [Fact]
    public async Task SavingStoresTheSettingsForAllStoresAndChecksTheLicenceAgain()
    {
        await using var shop = await Shop.StartAsync();

        // Only these fields replace Shop's defaults. The serial number is sent with spaces around
        // it.
        var page = await shop.ConfigureAsync(("ProductKey", "Gtin"), ("RevenueAmount", "NetProfit"), ("SerialNumber", " SN-42 "), ("showDebugInfo", "true"));

        Assert.Contains("success: The settings have been saved.", Shop.Notices(page));
        // Saving sends a register request to the licence server, and its refusal becomes a notice.
        Assert.Contains("The licence server refused register (serial number SN-42)", Shop.Notices(page));
        var settings = await SettingsAsync(shop);
        // The spaces around the serial number are gone once it is stored.
        Assert.Equal((ProductKey.Gtin, RevenueAmount.NetProfit, "SN-42", true), (settings.ProductKey, settings.RevenueAmount, settings.SerialNumber, settings.showDebugInfo));
        // Saved with no store scope, so store 2 reads the same key as store 0.
        Assert.Equal(settings.PublicApiKey, (await SettingsAsync(shop, 2)).PublicApiKey);
    }

    [Fact]
    public async Task UnderAStoreScopeOnlyTheOverriddenSettingsBelongToThatStore()
    {
        await using var shop = await Shop.StartAsync();
        // Switches the admin scope to store 2 before saving.
        await shop.PostAsync("/Admin/Setting/ChangeStoreScopeConfiguration", ("storeId", "2"), ("returnUrl", Shop.ConfigureUrl));

        // Only PublicApiKey is overridden for store 2. Enabled is posted as false without its
        // override flag, so store 2 still reads true.
        var page = await shop.ConfigureAsync(("PublicApiKey", "STORE2"), ("PublicApiKey_OverrideForStore", "true"), ("Enabled", "false"));

        Assert.Contains("<input type=\"checkbox\" name=\"PublicApiKey_OverrideForStore\" value=\"true\" checked=\"checked\" />", page);
        Assert.Equal(("STORE2", true), ((await SettingsAsync(shop, 2)).PublicApiKey, (await SettingsAsync(shop, 2)).Enabled));
        Assert.Equal("PUB123", (await SettingsAsync(shop)).PublicApiKey);

        // Saving again without the override flag drops store 2's override, and it reads the shared
        // key once more.
        await shop.ConfigureAsync(("PublicApiKey", "STORE2"));

        Assert.Equal("PUB123", (await SettingsAsync(shop, 2)).PublicApiKey);
    }

    [Fact]
    public async Task WithDebugOnTheLogFileHasTheRequestsSentAndCanBeCleared()
    {
        await using var shop = await Shop.StartAsync();
        // Clearing first makes the log hold only what this test causes.
        await shop.GetAsync(Shop.SettingsUrl + "ClearLogFile");
        await shop.ConfigureAsync(("showDebugInfo", "true"));

        await shop.PostAsync("/addproducttocart/1");

        var response = await shop.Client.GetAsync(Shop.SettingsUrl + "GetLogFile");
        var log = await response.Content.ReadAsStringAsync();
        Assert.Equal("MelveVoPerfectCookie.LOG", response.Content.Headers.ContentDisposition.FileName);
        // The plugin must call the Klaviyo URL that Shop put in KLAVIYO_API_URL. The logged
        // Authorization header value must be masked.
        Assert.Contains($"Calling URL: {Environment.GetEnvironmentVariable("KLAVIYO_API_URL")}events/", log);
        Assert.Contains("\"name\": \"Added to Cart\"", log);
        Assert.Contains("Header Key: Authorization, Value: ***", log);

        await shop.GetAsync(Shop.SettingsUrl + "ClearLogFile");

        Assert.DoesNotContain("Added to Cart", await shop.GetAsync(Shop.SettingsUrl + "GetLogFile"));
    }

    [Fact]
    public async Task ExtendTrialIsRefusedWithErrorNoticesAndTheExchangeInTheDebugLog()
    {
        await using var shop = await Shop.StartAsync();
        await shop.ConfigureAsync(("showDebugInfo", "true"));
        // Cleared after configuring, so the log holds only the ExtendTrial exchange.
        await shop.GetAsync(Shop.SettingsUrl + "ClearLogFile");

        var page = await shop.GetAsync(Shop.SettingsUrl + "ExtendTrial");

        Assert.Contains("error: The licence server refused trial/extend", Shop.Notices(page));
        // A refused extension must show no success notice.
        Assert.DoesNotContain("extended", Shop.Notices(page));
        Assert.Contains("Response 403: {\"error\":", await shop.GetAsync(Shop.SettingsUrl + "GetLogFile"));
    }

    [Fact]
    public async Task SystemWarningsShowTheLicenceMessage()
    {
        await using var shop = await Shop.StartAsync();

        Assert.Contains("<p class=\"CopyrightRemovalKey\">MelveVo.PerfectCookieKlaviyo Connector: the trial period has expired", await shop.GetAsync("/Admin/SystemWarning"));
    }

    [Fact]
    public async Task AWrongPrivateKeyLeavesOnlyNoneAndKlaviyosRefusalInTheStoreLog()
    {
        await using var shop = await Shop.StartAsync();

        // Klaviyo refuses the lists call with 401. The drop-down then lacks the Newsletter list,
        // and the refusal is written to the store log.
        var page = await shop.ConfigureAsync(("PrivateApiKey", "pk_wrong"));

        Assert.DoesNotContain(">Newsletter</option>", page);
        Assert.Contains(shop.Service<IRepository<Log>>().Table, log => log.ShortMessage == "KLAVIYO URI ResponseStatus - 401" && log.FullMessage.Contains("Missing or invalid private key."));
    }
}
