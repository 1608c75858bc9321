// Stand-in for IWshRuntimeLibrary, the Windows Script Host COM library, which doesn't build here:
// just the members that App.AddShortcut uses. It keeps the shortcut's fields; Save writes no .lnk.
namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        private class Shortcut : IWshShortcut
        {
            public string Description { get; set; }
            public string TargetPath { get; set; }
            public void Save() { }
        }

        public object CreateShortcut(string p_PathLink)
        {
            return new Shortcut();
        }
    }
}
