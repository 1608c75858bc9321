namespace IxvaZo.BuildManifest
{
    /// <summary>
    /// The files of one build, as served at Constants.GetDepotBuildManifestURL.
    /// </summary>
    public class DepotBuildManifest
    {
        public class FileEntry
        {
            public string Path;
            public long Size;
            /// <summary>
            /// The file's SHA-256, in hex.
            /// </summary>
            public string Sha256;
        }

        public FileEntry[] Files = Array.Empty<FileEntry>();
    }
}
