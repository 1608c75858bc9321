/*
 * Holds the launcher's fixed folder paths and executable name, and builds the CDN URLs it
 * downloads from. The folders all sit under a "Bratevex EU Launcher" directory in the user's
 * roaming application data folder. Each full URL builder calls GetRandomServer on the given region
 * every time it runs, so two URLs built for the same build can name different hosts. Depot IDs and
 * build numbers are written into the path as decimal text.
 */
namespace IxvaZo
{
    public static class Constants
    {
        public static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bratevex EU Launcher");
        public static readonly string LauncherInstallPath = Path.Combine(AppData, "Install");
        public static readonly string LauncherWorkingPath = Path.Combine(AppData, "Working");
        public static readonly string ExecutableName = "Bratevex EU Launcher.exe";
        public static readonly string MainCDNServer = "launcher-cdn.example";
        /// <summary>
        /// The game's depot; depot 0 is the launcher itself.
        /// </summary>
        public static readonly uint GameAppID = 1;

        public static string GetCDNConfigurationURL()
        {
            return $"https://{MainCDNServer}/cdn_configuration.json";
        }

        public static string GetDepotManifestBuildURL(Models.CDNConfiguration.Region p_CDNRegion, uint p_DepotID)
        {
            return $"https://{p_CDNRegion.GetRandomServer()}/depots/" + p_DepotID + "/manifest.json";
        }

        public static string GetDepotBuildManifestURL(Models.CDNConfiguration.Region p_CDNRegion, uint p_DepotID, uint p_BuildNumber)
        {
            return $"https://{p_CDNRegion.GetRandomServer()}/depots/" + p_DepotID + "/builds/" + p_BuildNumber + ".json";
        }

        public static string GetDepotBuildFileDownloadURLFull(Models.CDNConfiguration.Region p_CDNRegion, uint p_DepotID, uint p_BuildNumber, string p_Path)
        {
            // p_Path is joined as given after the build number, so its separators and characters
            // reach the URL unchanged.
            return $"https://{p_CDNRegion.GetRandomServer()}/depots/" + p_DepotID + "/builds/" + p_BuildNumber + "/" + p_Path;
        }

        public static string GetDepotBuildFileDownloadURLPartial(uint p_DepotID, uint p_BuildNumber, string p_Path)
        {
            // Same path as the full form but with no scheme, host or leading slash, so the caller
            // supplies the server part.
            return "depots/" + p_DepotID + "/builds/" + p_BuildNumber + "/" + p_Path;
        }

    }
}
