using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using Newtonsoft.Json;
using Nop.Core.Domain.Messages;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;

public partial class KlaviyoHelper : IKlaviyoHelper
{
    public async Task ProcessSubscriptionAsync(NewsLetterSubscription subscription)
    {
        if (subscription == null || string.IsNullOrWhiteSpace(subscription.Email))
        {
            return;
        }

        if (showDebugInfo)
        {
            await LogMessageAsync(global::a.aes("", 61032) + subscription.Email);
        }

        var settings = await GetConfigurationAsync(subscription.StoreId);
        if (!IsPluginConfigurationValid(settings) || string.IsNullOrWhiteSpace(settings.MapNewsSubscriptionListId) || settings.MapNewsSubscriptionListId == global::a.aes("", 59469))
        {
            return;
        }

        var log = new StringBuilder();
        log.AppendLine($"{(global::a.aes("", 61032))}{subscription.Email}");
        var json = JsonConvert.SerializeObject(new KlaviyoSubscription
        {
            Data = new KlaviyoSubscriptionData
            {
                Type = global::a.aes("", 58758),
                Attributes = new KlaviyoSubscriptionAttributes
                {
                    Profiles = new KlaviyoSubscriptionProfile
                    {
                        Data = new List<KlaviyoSubscriptionProfileData>
                        {
                            new KlaviyoSubscriptionProfileData
                            {
                                Type = global::a.aes("", 62127),
                                Attributes = new KlaviyoSubscriptionProfileAttributes
                                {
                                    Email = subscription.Email,
                                    Subscriptions = new KlaviyoSubscriptionProfileSubscriptions
                                    {
                                        Email = new KlaviyoSubscriptionProfileSubscriptionType
                                        {
                                            Marketing = new KlaviyoSubscriptionProfileMarketing
                                            {
                                                Consent = global::a.aes("", 61890)
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                Relationships = new KlaviyoSubscriptionRelationships
                {
                    List = new KlaviyoSubscriptionRelationshipsList
                    {
                        Data = new KlaviyoSubscriptionRelationshipsData
                        {
                            Type = global::a.aes("", 58108),
                            Id = settings.MapNewsSubscriptionListId
                        }
                    }
                }
            }
        }, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });

        var response = await _klaviyoHttpClient.PostAsync(global::a.aes("", 59197), settings, json);
        if (!showDebugInfo)
        {
            return;
        }

        log.AppendLine($"{(global::a.aes("", 62450))}{response}");
        await LogMessageAsync(log.ToString());
    }

    public async Task ProcessUnSubscriptionAsync(NewsLetterSubscription subscription)
    {
        if (subscription == null || string.IsNullOrWhiteSpace(subscription.Email))
        {
            return;
        }

        if (showDebugInfo)
        {
            await LogMessageAsync(global::a.aes("", 61384) + subscription.Email);
        }

        var settings = await GetConfigurationAsync(subscription.StoreId);
        if (!IsPluginConfigurationValid(settings) || string.IsNullOrWhiteSpace(settings.MapNewsSubscriptionListId) || settings.MapNewsSubscriptionListId == global::a.aes("", 63701))
        {
            return;
        }

        var log = new StringBuilder();
        log.AppendLine($"{(global::a.aes("", 61384))}{subscription.Email}");
        var json = JsonConvert.SerializeObject(new KlaviyoSubscription
        {
            Data = new KlaviyoSubscriptionData
            {
                Type = global::a.aes("", 63650),
                Attributes = new KlaviyoSubscriptionAttributes
                {
                    Profiles = new KlaviyoSubscriptionProfile
                    {
                        Data = new List<KlaviyoSubscriptionProfileData>
                        {
                            new KlaviyoSubscriptionProfileData
                            {
                                Type = global::a.aes("", 61781),
                                Attributes = new KlaviyoSubscriptionProfileAttributes
                                {
                                    Email = subscription.Email,
                                    Subscriptions = new KlaviyoSubscriptionProfileSubscriptions
                                    {
                                        Email = new KlaviyoSubscriptionProfileSubscriptionType
                                        {
                                            Marketing = new KlaviyoSubscriptionProfileMarketing
                                            {
                                                Consent = global::a.aes("", 58035)
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                Relationships = new KlaviyoSubscriptionRelationships
                {
                    List = new KlaviyoSubscriptionRelationshipsList
                    {
                        Data = new KlaviyoSubscriptionRelationshipsData
                        {
                            Type = global::a.aes("", 60717),
                            Id = settings.MapNewsSubscriptionListId
                        }
                    }
                }
            }
        }, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });

        var response = await _klaviyoHttpClient.PostAsync(global::a.aes("", 60500), settings, json);
        if (!showDebugInfo)
        {
            return;
        }

        log.AppendLine($"{(global::a.aes("", 58118))}{response}");
        await LogMessageAsync(log.ToString());
    }
}
