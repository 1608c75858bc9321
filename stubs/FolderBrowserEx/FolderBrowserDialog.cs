// Stand-in for the FolderBrowserEx library's FolderBrowserDialog, which no NuGet package here
// serves: just the members that InstallWindowViewModel calls, handed on to
// System.Windows.Forms.FolderBrowserDialog.
using System.Windows.Forms;

namespace FolderBrowserEx
{
    public class FolderBrowserDialog : IDisposable
    {
        private readonly System.Windows.Forms.FolderBrowserDialog m_Dialog = new System.Windows.Forms.FolderBrowserDialog { UseDescriptionForTitle = true };

        public string Title { get => m_Dialog.Description; set => m_Dialog.Description = value; }
        public string InitialFolder { get => m_Dialog.InitialDirectory; set => m_Dialog.InitialDirectory = value; }
        public bool AllowMultiSelect { get => m_Dialog.Multiselect; set => m_Dialog.Multiselect = value; }
        public string SelectedFolder => m_Dialog.SelectedPath;

        public DialogResult ShowDialog(IWin32Window p_Owner)
        {
            return m_Dialog.ShowDialog(p_Owner);
        }

        public void Dispose()
        {
            m_Dialog.Dispose();
        }
    }
}
