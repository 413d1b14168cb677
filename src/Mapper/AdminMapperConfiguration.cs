/*
 * Defines AutoMapper maps in both directions between the plugin's settings object and its
 * configuration model. Settings-to-model mapping skips the per-store override flags, the list and
 * product key collections, the store URL and the license status. Model-to-settings mapping relies
 * on matching member names only.
 */
using AutoMapper;
using MelveVo.Plugin.Misc.KlaviyoConnector.Models;
using Nop.Core.Infrastructure.Mapper;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Mapper
{
    /// <summary>
    /// Represent AutoMapper configuration for Razor extension models
    /// </summary>
    public class AdminMapperConfiguration : Profile, IOrderedMapperProfile
    {
        /// <summary>
        /// Gets a sort order if profile loading
        /// </summary>
        public int Order => 0;

        /// <summary>
        /// Ctor
        /// </summary>
        public AdminMapperConfiguration()
        {
            // Ignored members are never assigned by this map, so after mapping they keep whatever
            // value the destination already had. Ignoring them also keeps AutoMapper configuration
            // validation from reporting them as unmapped.
            CreateMap<KlaviyoConnectorSettings, ConfigureModel>()
                .ForMember(dest => dest.Enabled_OverrideForStore, mo => mo.Ignore())
                .ForMember(dest => dest.PublicApiKey_OverrideForStore, mo => mo.Ignore())
                .ForMember(dest => dest.PrivateApiKey_OverrideForStore, mo => mo.Ignore())
                .ForMember(dest => dest.ProductKey_OverrideForStore, mo => mo.Ignore())
                .ForMember(dest => dest.MapNewsSubscriptionListId_OverrideForStore, mo => mo.Ignore())
                .ForMember(dest => dest.TrackStartedCheckoutOnCartPage_OverrideForStore, mo => mo.Ignore())
                .ForMember(dest => dest.SendPlacedOrderWhenOrderPlaced_OverrideForStore, mo => mo.Ignore())
                .ForMember(dest => dest.KlaviyoLists, mo => mo.Ignore())
                .ForMember(dest => dest.AvailableProductKeys, mo => mo.Ignore())
                .ForMember(dest => dest.StoreUrl, mo => mo.Ignore())
                .ForMember(dest => dest.LicenseStatus, mo => mo.Ignore());

            // AutoMapper checks destination members by default, so extra model members with no
            // matching settings member do not break this map.
            CreateMap<ConfigureModel, KlaviyoConnectorSettings>();
        }
    }
}
