namespace IxvaZo.Depot
{
    /// <summary>
    /// A depot's current build, as served at Constants.GetDepotManifestBuildURL. Paths are relative
    /// to the install folder.
    /// </summary>
    public class DepotManifest
    {
        public uint BuildNumber;
        public string BuildVersionText;
        public string DefaultFolder;
        public string Executable;
        public string[] StartOptions = Array.Empty<string>();
        /// <summary>
        /// An installer run once before the first play, or null.
        /// </summary>
        public string Runtime;
        /// <summary>
        /// A file that gets the selected start option before each play, or null.
        /// </summary>
        public string StartOptionFile;
    }
}
