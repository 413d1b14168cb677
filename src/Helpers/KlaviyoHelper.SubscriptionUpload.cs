/*
 * Exports newsletter subscriptions to Klaviyo list subscriptions and reports what happened in a
 * KlaviyoBulkUploadResult. BulkUploadSubscriptionsAsync loads active subscriptions in the
 * creation-date window. It then narrows them by linked customer account (active flag, last
 * activity window) and by purchase status. The survivors are grouped by store, because each store
 * has its own settings and target list. Valid emails are sent in batches of up to 1000 profiles
 * per bulk subscription job. Every exit path, early or final, calls LogResult with the same
 * labels, so the result is always logged before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using MelveVo.Plugin.Misc.KlaviyoConnector.Domain;
using MelveVo.Plugin.Misc.KlaviyoConnector.Services;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Infrastructure;
using Newtonsoft.Json;
using Nop.Data;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers
{
    /// <summary>
    /// Klaviyo helper
    /// </summary>
    public partial class KlaviyoHelper : IKlaviyoHelper
    {
        #region Methods

        /// <summary>
        /// Export news letter subscribers to Klaviyo.
        /// </summary>
        /// <param name="createdFromUtc">Optional start date for newsletter subscription creation (inclusive).</param>
        /// <param name="createdToUtc">Optional end date for newsletter subscription creation (exclusive).</param>
        /// <param name="onlyActiveCustomers">Whether to include only active customers.</param>
        /// <param name="lastActivityFromUtc">Optional start date for customer last activity (inclusive).</param>
        /// <param name="lastActivityToUtc">Optional end date for customer last activity (exclusive).</param>
        /// <param name="purchaseFilter">Purchase filter for subscribers.</param>
        /// <param name="targetListId">Optional explicit Klaviyo list ID for the export. If empty, the managed list from settings is used.</param>
        public async Task<KlaviyoBulkUploadResult> BulkUploadSubscriptionsAsync(DateTime? createdFromUtc, DateTime? createdToUtc, bool onlyActiveCustomers, DateTime? lastActivityFromUtc, DateTime? lastActivityToUtc, SubscriberPurchaseFilter purchaseFilter, string targetListId)
        {
            // Accumulates Found, Uploaded, Failed and InvalidEmails counts, plus warning and error
            // text, across all stores and batches.
            var result = new KlaviyoBulkUploadResult();

            if (showDebugInfo)
                await LogMessageAsync($"Starting newsletter subscriber export. CreatedFrom: {createdFromUtc}, CreatedTo: {createdToUtc}, OnlyActive: {onlyActiveCustomers}, ActivityFrom: {lastActivityFromUtc}, ActivityTo: {lastActivityToUtc}, Purchase: {purchaseFilter}, TargetList: {targetListId}");

            // Only subscriptions flagged active are loaded, and the whole match set comes back as
            // one page because pageSize is int.MaxValue.
            var allSubscriptions = await _newsLetterSubscriptionService.GetAllNewsLetterSubscriptionsAsync(createdFromUtc: createdFromUtc,
                createdToUtc: createdToUtc, isActive: true, pageIndex: 0, pageSize: int.MaxValue);

            // An empty set ends the export with a warning, before any customer or order queries
            // run.
            if (!allSubscriptions.Any())
            {
                if (showDebugInfo)
                    await LogMessageAsync("No newsletter subscriptions found. Aborting export.");
                result.Warnings.Add("No subscribers matched the selected filters.");
                await LogResult(result, "Subscribers found:", "Invalid emails skipped:");
                return result;
            }

            IList<NewsLetterSubscription> subscriptions = allSubscriptions;

            // Customer data is loaded only when a customer-based filter is set. With any of these
            // filters on, a subscription whose email matches no non-deleted customer is dropped.
            if (onlyActiveCustomers || lastActivityFromUtc.HasValue || lastActivityToUtc.HasValue)
            {
                // Loads email, active flag and last activity for every non-deleted customer with
                // an email, so each subscription is matched in memory rather than by a per-row
                // query.
                var accounts = await (from customer in EngineContext.Current.Resolve<IRepository<Customer>>().Table
                    where !customer.Deleted && !string.IsNullOrEmpty(customer.Email)
                    select new {customer.Email, customer.Active, customer.LastActivityDateUtc}).ToListAsync();

                // Keep only the most recent account per email, so a stale inactive duplicate
                // cannot mask a linked active account.
                var accountByEmail = accounts.GroupBy(account => account.Email, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key,
                        group => group.OrderByDescending(account => account.LastActivityDateUtc).First(),
                        StringComparer.OrdinalIgnoreCase);

                // Filters combine with AND. For example, with lastActivityFrom = day 1 and
                // lastActivityTo = day 10, an account last active on day 10 is excluded, but one
                // active on day 1 is kept.
                subscriptions = subscriptions.Where(subscription =>
                {
                    // The dictionary was built with OrdinalIgnoreCase, so a subscription email
                    // differing from the account email only in letter case still finds that
                    // account.
                    var linked = accountByEmail.TryGetValue(subscription.Email, out var account);
                    if (onlyActiveCustomers && (!linked || !account.Active))
                        return false;

                    if (lastActivityFromUtc.HasValue && (!linked || account.LastActivityDateUtc < lastActivityFromUtc.Value))
                        return false;

                    if (lastActivityToUtc.HasValue && (!linked || account.LastActivityDateUtc >= lastActivityToUtc.Value))
                        return false;

                    return true;
                }).ToList();

                // Logs the count left by the customer filters against the original total, when
                // debug output is on.
                if (showDebugInfo)
                    await LogMessageAsync($"Subscribers remaining after filtering: {subscriptions.Count} of {allSubscriptions.Count} (customer filters).");

                // Returns early with a customer-filter warning, so the purchase-status step never
                // runs on an empty list.
                if (subscriptions.Count == 0)
                {
                    result.Warnings.Add("No subscribers matched the customer filters.");
                    await LogResult(result, "Subscribers found:", "Invalid emails skipped:");
                    return result;
                }
            }

            // The purchase filter runs after the customer filters, so it only sees subscriptions
            // that passed them.
            if (purchaseFilter != SubscriberPurchaseFilter.Any)
            {
                // Only membership of the returned set is used here, as the list of emails treated
                // as buyers.
                var buyerEmails = await GetActiveEmailAddresses();

                subscriptions = subscriptions.Where(subscription =>
                {
                    var isBuyer = buyerEmails.Contains(subscription.Email);
                    // WithCompletedOrders keeps buyers. Any other value except Any keeps only
                    // non-buyers.
                    return purchaseFilter == SubscriberPurchaseFilter.WithCompletedOrders ? isBuyer : !isBuyer;
                }).ToList();

                if (showDebugInfo)
                    await LogMessageAsync($"Subscribers remaining after filtering: {subscriptions.Count}, purchase filter: {purchaseFilter}");

                // Returns early with a purchase-filter warning when no subscription matches.
                if (subscriptions.Count == 0)
                {
                    result.Warnings.Add("No subscribers matched the purchase filter.");
                    await LogResult(result, "Subscribers found:", "Invalid emails skipped:");
                    return result;
                }
            }

            // Found is the count after all filters, before invalid emails or skipped stores are
            // removed. Uploaded, Failed and InvalidEmails may therefore add up to less than Found.
            result.Found = subscriptions.Count;

            // Each store is handled on its own, with its own settings, list ID and HTTP
            // credentials.
            var groupedSubscriptions = subscriptions.GroupBy(s => s.StoreId);

            foreach (var groupedSubscription in groupedSubscriptions)
            {
                var storeId = groupedSubscription.Key;
                // Settings are read per store, so an invalid setup in one store skips only that
                // store's subscribers.
                var storeSettings = await GetConfigurationAsync(storeId);

                if (!IsPluginConfigurationValid(storeSettings))
                {
                    if(showDebugInfo)
                        await LogMessageAsync($"Subscriber export, StoreId={storeId}: Klaviyo integration is disabled or not configured, skipping.");
                    // If Enabled is true yet the configuration failed the check, the warning says
                    // the settings are incomplete.
                    var reason = !storeSettings.Enabled ? "Klaviyo integration is disabled" : "Klaviyo settings are incomplete";
                    result.Warnings.Add($"Store {storeId}: {groupedSubscription.Count()} subscriber(s) skipped, {reason}.");
                    continue;
                }

                // An empty value or "all" means no explicit target list, and the store's mapped
                // newsletter list is used instead. For example, targetListId "all" with mapped
                // list "AbC123" sends to "AbC123".
                var listId = !string.IsNullOrWhiteSpace(targetListId) && targetListId != "all"
                    ? targetListId
                    : storeSettings.MapNewsSubscriptionListId;

                // The fallback can also be empty or "all". In that case the store is skipped,
                // because a bulk job needs a concrete list.
                if (string.IsNullOrWhiteSpace(listId) || listId == "all")
                {
                    if(showDebugInfo)
                        await LogMessageAsync($"Subscriber export, StoreId={storeId}: Klaviyo list ID is not configured, skipping.");
                    result.Warnings.Add($"Store {storeId}: {groupedSubscription.Count()} subscriber(s) skipped, Klaviyo list ID is not configured. Select a list in the plugin settings or choose a target list.");
                    continue;
                }

                // The same validity check is used here and in the next query, so every email in
                // the group lands in exactly one of the two sets.
                var invalidEmails = groupedSubscription.Where(s => !CommonHelper.IsValidEmail(s.Email)).Select(s => s.Email).ToList();
                if (invalidEmails.Any())
                {
                    result.InvalidEmails += invalidEmails.Count;
                    // Only sample addresses from BuildSkippedEmailValues go into the warning, not
                    // the full list.
                    result.Warnings.Add($"Store {storeId}: {invalidEmails.Count} invalid email(s) skipped. Examples: {BuildSkippedEmailValues(invalidEmails)}");
                }
                // Each valid email becomes a profile marked with email marketing consent
                // SUBSCRIBED. Other profile attributes are left unset.
                var emails = groupedSubscription.Where(s => CommonHelper.IsValidEmail(s.Email))
                    .Select(s => new KlaviyoSubscriptionProfileData
                    {
                        Type = "profile",
                        Attributes = new KlaviyoSubscriptionProfileAttributes
                        {
                            Email = s.Email,
                            Subscriptions = new KlaviyoSubscriptionProfileSubscriptions
                            {
                                Email = new KlaviyoSubscriptionProfileSubscriptionType
                                {
                                    Marketing = new KlaviyoSubscriptionProfileMarketing
                                    {
                                        Consent = "SUBSCRIBED"
                                    }
                                }
                            }
                        }
                    }).ToList();

                // Reached when every email in the store group failed validation. The invalid-email
                // warning has already been added.
                if (emails.Count == 0)
                {
                    result.Warnings.Add($"Store {storeId}: no valid email addresses to upload.");
                    continue;
                }

                // Batch in chunks of up to 1000 profiles per request
                for (var skip = 0; skip < emails.Count; skip += 1000)
                {
                    // The loop steps skip by 1000, so 2500 emails give batches of 1000, 1000 and
                    // 500.
                    var selectedEmails = emails.Skip(skip).Take(1000).ToList();

                    // Each batch is one bulk-create job that subscribes its profiles to the single
                    // list chosen for this store.
                    var request = new KlaviyoSubscription
                    {
                        Data = new KlaviyoSubscriptionData
                        {
                            Type = "profile-subscription-bulk-create-job",
                            Attributes = new KlaviyoSubscriptionAttributes
                            {
                                Profiles = new KlaviyoSubscriptionProfile
                                {
                                    Data = selectedEmails
                                }
                            },
                            Relationships = new KlaviyoSubscriptionRelationships
                            {
                                List = new KlaviyoSubscriptionRelationshipsList
                                {
                                    Data = new KlaviyoSubscriptionRelationshipsData
                                    {
                                        Type = "list",
                                        Id = listId
                                    }
                                }
                            }
                        }
                    };

                    // Null properties are left out of the JSON, so unset profile attributes are
                    // not sent as explicit nulls.
                    var json = JsonConvert.SerializeObject(request, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    if (showDebugInfo)
                        await LogMessageAsync($"Subscriber export, StoreId={storeId}, List={listId}, Batch={selectedEmails.Count}");

                    // Posted with this store's settings, so each store's batches go out under that
                    // store's configuration.
                    var response = await _klaviyoHttpClient.PostAsync("profile-subscription-bulk-create-jobs/", storeSettings, json);
                    if (showDebugInfo)
                        await LogMessageAsync($"Subscriber export, StoreId={storeId}, Response: {response}");

                    // A batch succeeds or fails as a whole. Its full size is added to Uploaded or
                    // to Failed.
                    if (!KlaviyoErrorParser.IsError(response))
                    {
                        result.Uploaded += selectedEmails.Count;
                    }
                    else
                    {
                        result.Failed += selectedEmails.Count;
                        // At most 20 error entries are kept, one per failed batch. Failures past
                        // that are still counted in Failed, just not described.
                        if (result.Errors.Count < 20)
                            result.Errors.Add($"Store {storeId}: {selectedEmails.Count} email(s) failed. {KlaviyoErrorParser.Describe(response, selectedEmails)}");
                    }
                }
            }

            if (showDebugInfo)
                await LogMessageAsync($"Upload summary: uploaded={result.Uploaded}, failed={result.Failed}, invalid={result.InvalidEmails}");

            // The final log runs after all stores, including the case where every store was
            // skipped with warnings.
            await LogResult(result, "Subscribers found:", "Invalid emails skipped:");

            return result;
        }

        #endregion
    }
}
