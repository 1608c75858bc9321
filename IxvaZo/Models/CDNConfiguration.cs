using IxvaZo.Localization;
using Newtonsoft.Json;

namespace IxvaZo.Models
{
    /// <summary>
    /// The CDN servers of each region, as served at Constants.GetCDNConfigurationURL().
    /// </summary>
    public class CDNConfiguration
    {
        public class Region
        {
            [JsonProperty("Region")]
            public ERegion Name;
            public string[] Servers = Array.Empty<string>();

            public string GetRandomServer()
            {
                return Servers[Random.Shared.Next(Servers.Length)];
            }
        }

        public Region[] Regions = Array.Empty<Region>();
    }
}
