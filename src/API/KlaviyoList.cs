/*
 * Holds a list's Id and Name as plain string properties.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API
{
    public class KlaviyoList
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
