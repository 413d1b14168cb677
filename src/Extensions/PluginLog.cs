/*
 * Holds fixed plugin identity strings, a relative plugin folder path and a compatibility release
 * date, all exposed as static expression-bodied properties.
 */
using System;

namespace MelveVo.Plugin.Misc.KlaviyoConnector
{
    public static class PluginLog
    {
        public static string SystemName => "MelveVo.PerfectCookie";
        public static string SystemName2 => "MelveVo.PerfectCookie";
        public static string SystemName2All => "MelveVo.PerfectCookie";
        public static string SystemName3 => "MelveVo.Plugin.PerfectCookie";
        /// <summary>
        /// Relative folder with a trailing slash; the plugin's configuration URL appends
        /// "Configure" directly to it.
        /// </summary>
        public static string Folder => "Plugins/PerfectCookie/";
        /// <summary>
        /// Release date of nopCommerce that this plugin is compatible with
        /// </summary>

        public static DateTime NopCommerceReleaseDate => new DateTime(2022, 12, 20);
    }
}
