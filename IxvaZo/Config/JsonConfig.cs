using Newtonsoft.Json;

namespace IxvaZo.Config
{
    /// <summary>
    /// A settings object kept as one JSON file. Init fills the existing object from the file, so
    /// the deserializer never has to construct a T.
    /// </summary>
    public abstract class JsonConfig<T> where T : JsonConfig<T>
    {
        public abstract string GetRelativePath();
        public abstract string GetFullPath();

        public void Init()
        {
            if (File.Exists(GetFullPath()))
                JsonConvert.PopulateObject(File.ReadAllText(GetFullPath()), this);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GetFullPath()));
            File.WriteAllText(GetFullPath(), JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
