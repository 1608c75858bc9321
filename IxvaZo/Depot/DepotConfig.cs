/*
 * Stores one depot's install settings as JSON, with serialization handled by the JsonConfig base
 * and the file named from the depot ID.
 */
using Newtonsoft.Json;
using IxvaZo.Config;
using System;
using System.IO;

namespace IxvaZo.Depot
{
    internal class DepotConfig : JsonConfig<DepotConfig>
    {
        [JsonProperty]
        public string InstallFolder;
        [JsonProperty]
        public uint InstalledBuild;
        [JsonProperty]
        public bool UpdateComplete;
        [JsonProperty]
        public string SelectedStartOption;
        [JsonProperty]
        public bool RuntimeInstalled;

        private uint m_DepotID;

        public DepotConfig()
        {
            // Construction without a depot ID always throws, so every instance carries an ID for
            // its path.
            throw new Exception();
        }

        public DepotConfig(uint p_DepotID)
        {
            m_DepotID = p_DepotID;
            Init();
        }

        public override string GetRelativePath()
        {
            // For example, depot ID 730 gives "depot_730.json".
            return $"depot_{m_DepotID}.json";
        }

        public override string GetFullPath()
        {
            // Places the file in a "Depots" subfolder of Constants.AppData.
            return Path.Combine(Constants.AppData, "Depots", GetRelativePath());
        }
    }
}
