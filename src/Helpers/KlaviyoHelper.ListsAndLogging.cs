/*
 * Part of KlaviyoHelper that reads the account's Klaviyo lists page by page, loads the plugin
 * settings for a store, writes debug and bulk-upload logs, and sends add-to-cart events.
 * GetListsAsync and LogAddToCartAsync load KlaviyoConnectorSettings through GetConfigurationAsync
 * and stop early when IsPluginConfigurationValid rejects them. Requests go through
 * _klaviyoHttpClient with those settings. Raw responses are logged only when showDebugInfo is set.
 */
using System.Text;
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using MelveVo.Plugin.Misc.KlaviyoConnector.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;

public partial class KlaviyoHelper : IKlaviyoHelper
{
    #region Utilities

    /// <summary>
    /// Returns an empty list when the settings are not valid; otherwise it collects every page's
    /// lists, mapping each item's id and attributes name.
    /// </summary>
    public async Task<IList<KlaviyoList>> GetListsAsync(int storeId)
    {
        var list = new List<KlaviyoList>();
        var settings = await GetConfigurationAsync(storeId);

        if (!IsPluginConfigurationValid(settings))
            return list;

        var log = new StringBuilder();
        log.AppendLine($"Klaviyo get lists for store {storeId}");

        var url = Constant.KlaviyoListsUrl;
        var pages = 0;
        // The 50-page cap ends the loop even if next links keep coming.
        while (!string.IsNullOrWhiteSpace(url) && pages < 50)
        {
            pages++;

            var response = await _klaviyoHttpClient.GetAsync(url, settings);
            log.AppendLine($"/api/lists: {response}");

            // url is cleared before parsing, so a parse error, a missing next link or a link
            // outside the API base all end the loop.
            url = null;
            try
            {
                var rootNode = JObject.Parse(response);
                foreach (var node in rootNode[Constant.Data])
                {
                    list.Add(new KlaviyoList
                    {
                        Id = (string)node[Constant.JsonId],
                        Name = (string)node[Constant.Attributes][Constant.Name]
                    });
                }

                // The null-conditional index makes a response without links give null, which ends
                // paging.
                var nextUrl = (string)rootNode[Constant.Links]?[Constant.Next];
                if (!string.IsNullOrWhiteSpace(nextUrl) &&
                    nextUrl.StartsWith(KlaviyoConnectorDefaults.ApiUrl, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only next links under the configured API base are followed, and the base is
                    // cut off. If the base is A and the link is A followed by "lists/?page=2", url
                    // becomes "lists/?page=2".
                    url = nextUrl[KlaviyoConnectorDefaults.ApiUrl.Length..];
                }
            }
            catch (Exception ex)
            {
                log.AppendLine($"Error: {ex.Message}");
            }
        }

        if (showDebugInfo)
            await LogMessageAsync(log.ToString());

        return list;
    }

    private async Task<KlaviyoConnectorSettings> GetConfigurationAsync(int storeId)
    {
        // When no store has the given id, the current store is used, and settings load for
        // whichever store was found.
        var store = await _storeService.GetStoreByIdAsync(storeId) ?? await _storeContext.GetCurrentStoreAsync();
        return await _settingService.LoadSettingAsync<KlaviyoConnectorSettings>(store.Id);
    }

    private async Task LogMessageAsync(string message)
    {
        if (showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    public async Task LogResult(KlaviyoBulkUploadResult uploadResult, string foundLabel, string skippedLabel)
    {
        // The short message carries only the counts; the full message adds the caller's labels,
        // each error and each warning.
        var shortMessage = $"{uploadResult.Uploaded} subscribers successfully updated. {uploadResult.Failed} subscribers not updated.";
        var log = new StringBuilder();
        log.AppendLine($"{foundLabel} {uploadResult.Found}");
        log.AppendLine($"Uploaded: {uploadResult.Uploaded}");
        log.AppendLine($"Failed: {uploadResult.Failed}");
        log.AppendLine($"{skippedLabel} {uploadResult.InvalidEmails}");
        foreach (var error in uploadResult.Errors)
        {
            log.AppendLine($"Error: {error}");
        }
        foreach (var warning in uploadResult.Warnings)
        {
            log.AppendLine($"Warning: {warning}");
        }

        // Any error makes the entry an Error. Otherwise any warning makes it a Warning, else it is
        // Information, so zero errors and one warning gives Warning.
        var logLevel =
            uploadResult.Errors.Any() ? LogLevel.Error :
            uploadResult.Warnings.Any() ? LogLevel.Warning :
            LogLevel.Information;

        await _logger.InsertLogAsync(logLevel, shortMessage, log.ToString());
    }

    #endregion

    #region Methods

    public async Task LogAddToCartAsync(ShoppingCartItem shoppingCartItem, bool addToCart)
    {
        // Settings are loaded for the cart item's own store, not the current one.
        var settings = await GetConfigurationAsync(shoppingCartItem.StoreId);
        
        if (!IsPluginConfigurationValid(settings))
            return;

        var addedToCart = await GetCartDataForKlaviyo(shoppingCartItem, addToCart);

        // A null payload from GetCartDataForKlaviyo means nothing is sent.
        if (addedToCart == null)
            return;
        
        var log = new StringBuilder();
        
        // Null properties are left out of the JSON posted to the events endpoint.
        var json = JsonConvert.SerializeObject(addedToCart, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });
        
        var response = await _klaviyoHttpClient.PostAsync(KlaviyoConnectorDefaults.Events, settings, json);

        if (showDebugInfo)
        {
            log.AppendLine($"{KlaviyoConnectorDefaults.Events}: {response}");
            await LogMessageAsync(log.ToString());
        }
    }
    #endregion
}
