using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using Newtonsoft.Json;
using Nop.Core.Domain.Messages;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;

public partial class KlaviyoHelper : IKlaviyoHelper
{
    public async Task SubscribeToListAsync(NewsLetterSubscription subscription)
    {
        if (subscription == null || string.IsNullOrWhiteSpace(subscription.Email))
        {
            return;
        }

        if (ab)
        {
            await a(global::a.aes("", 61032) + subscription.Email);
        }

        var result = await b(subscription.StoreId);
        if (!e(result) || string.IsNullOrWhiteSpace(result.MapNewsSubscriptionListId) || result.MapNewsSubscriptionListId == global::a.aes("", 59469))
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
                            Id = result.MapNewsSubscriptionListId
                        }
                    }
                }
            }
        }, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });

        var response = await y.PostAsync(global::a.aes("", 59197), result, json);
        if (!ab)
        {
            return;
        }

        log.AppendLine($"{(global::a.aes("", 62450))}{response}");
        await a(log.ToString());
    }

    public async Task UnsubscribeFromListAsync(NewsLetterSubscription subscription)
    {
        if (subscription == null || string.IsNullOrWhiteSpace(subscription.Email))
        {
            return;
        }

        if (ab)
        {
            await a(global::a.aes("", 61384) + subscription.Email);
        }

        var result = await b(subscription.StoreId);
        if (!e(result) || string.IsNullOrWhiteSpace(result.MapNewsSubscriptionListId) || result.MapNewsSubscriptionListId == global::a.aes("", 63701))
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
                            Id = result.MapNewsSubscriptionListId
                        }
                    }
                }
            }
        }, Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });

        var response = await y.PostAsync(global::a.aes("", 60500), result, json);
        if (!ab)
        {
            return;
        }

        log.AppendLine($"{(global::a.aes("", 58118))}{response}");
        await a(log.ToString());
    }
}
