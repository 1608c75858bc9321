using IxvaZo.BuildManifest;
using IxvaZo.Depot;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace IxvaZo.Tests
{
    /// <summary>
    /// Writes a depot's files into the folder that the CDN stand-in serves (stubs/cdn), and drives
    /// a DepotInstance as the launcher does.
    /// </summary>
    public static class CdnDepot
    {
        /// <summary>
        /// The stand-in's default folder, never the sample in stubs/cdn/sample.
        /// </summary>
        public static readonly string Root = "/tmp/launcher-cdn";

        /// <summary>
        /// Starts the depot afresh: its saved config and its files on the CDN are deleted.
        /// </summary>
        public static void Reset(uint p_DepotID)
        {
            File.Delete(new DepotConfig(p_DepotID).GetFullPath());
            string l_Depot = Path.Combine(Root, "depots", p_DepotID.ToString());
            if (Directory.Exists(l_Depot))
                Directory.Delete(l_Depot, true);
            File.WriteAllText(Path.Combine(Root, "cdn_configuration.json"), "{\"Regions\":[{\"Region\":\"Europe\",\"Servers\":[\"launcher-cdn.example\"]}]}");
        }

        public static void Publish(uint p_DepotID, DepotManifest p_Manifest, Dictionary<string, string> p_Files)
        {
            string l_Depot = Path.Combine(Root, "depots", p_DepotID.ToString());
            string l_Build = Path.Combine(l_Depot, "builds", p_Manifest.BuildNumber.ToString());
            DepotBuildManifest l_BuildManifest = new DepotBuildManifest
            {
                Files = p_Files.Select(x => new DepotBuildManifest.FileEntry
                {
                    Path = x.Key,
                    Size = Encoding.UTF8.GetByteCount(x.Value),
                    Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(x.Value))).ToLowerInvariant(),
                }).ToArray()
            };
            foreach (KeyValuePair<string, string> l_File in p_Files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(l_Build, l_File.Key)));
                File.WriteAllText(Path.Combine(l_Build, l_File.Key), l_File.Value);
            }
            File.WriteAllText(l_Build + ".json", JsonConvert.SerializeObject(l_BuildManifest));
            File.WriteAllText(Path.Combine(l_Depot, "manifest.json"), JsonConvert.SerializeObject(p_Manifest));
        }

        /// <summary>
        /// Calls Update() every 10 ms until the depot reaches the status.
        /// </summary>
        public static void WaitFor(DepotInstance p_Depot, DepotInstance.EStatus p_Status)
        {
            Stopwatch l_Watch = Stopwatch.StartNew();
            while (p_Depot.Status != p_Status)
            {
                if (l_Watch.Elapsed > TimeSpan.FromSeconds(30) || (p_Depot.Status == DepotInstance.EStatus.Error && p_Status != DepotInstance.EStatus.Error))
                    Assert.Fail($"Waited for {p_Status}, got {p_Depot.Status}: {p_Depot.LatestError}");
                p_Depot.Update();
                Thread.Sleep(10);
            }
        }

        public static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "depot-test-" + Guid.NewGuid().ToString("N"));
        }
    }
}
