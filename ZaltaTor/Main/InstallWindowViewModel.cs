/*
 * Backs the install dialog: the target path is the chosen parent folder plus the game folder name,
 * and the free space on that drive shows red when below the installation size. The directory
 * button picks a new parent and refreshes the free space; the proceed button installs to the path,
 * then reports failure or closes the window. The window arrives only through OnLoaded, so dialog
 * ownership and closing depend on it having loaded.
 */
using FolderBrowserEx;
using ZaltaTor.Helpers;
using IxvaZo.Depot;
using System;
using System.IO;
using System.Windows.Forms;

// Alias
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using FolderBrowserDialog = FolderBrowserEx.FolderBrowserDialog;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace ZaltaTor.Main
{
    public class InstallWindowViewModel : ObservableObject
    {
        private DepotInstance m_DepotInstance;
        private InstallWindow m_InstallWindow;

        private readonly string m_GameFolderName;

        private string m_SelectedDirectoryPath;
        /// <summary>
        /// The setter always appends the game folder name, so callers assign the parent folder;
        /// with folder name G, assigning D:\Games stores D:\Games\G.
        /// </summary>
        public string SelectedDirectoryPath { get => m_SelectedDirectoryPath; set => SetField(ref m_SelectedDirectoryPath, Path.Combine(value, m_GameFolderName)); }

        public TextBlockBinding RemainingSize { get; init; }
        public ButtonBinding DirectoryButton { get; init; }
        public ButtonBinding ProceedButton { get; init; }

        public string InstallationSize { get => m_InstallationSize; set => SetField(ref m_InstallationSize, value); }
        private string m_InstallationSize = string.Empty;

        public InstallWindowViewModel(DepotInstance p_DepotInstance, string p_SelectedDirectoryPath, string p_GameFolderName)
        {
            m_DepotInstance = p_DepotInstance;
            m_GameFolderName = p_GameFolderName;
            m_SelectedDirectoryPath = Path.Combine(p_SelectedDirectoryPath, m_GameFolderName);
            // ToGB treats the size as bytes, and sizes under 1 GB display as 1.00.
            m_InstallationSize = "Installation size: " + ToGB(p_DepotInstance.InstallationSize, true) + "GB";

            // When free space cannot be read the result stays 0, so the text shows Unknown in red
            // whenever the installation size is positive.
            RemainingSize = new TextBlockBinding()
            {
                Text = CalculateRemainingSize(out var l_Result),
                ForegroundBrush = (l_Result < p_DepotInstance.InstallationSize) ? new SolidColorBrush(System.Windows.Media.Colors.Red) : new SolidColorBrush(System.Windows.Media.Colors.LimeGreen),
            };

            DirectoryButton = new ButtonBinding()
            {
                Content = "Select Directory",
                BackgroundBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                ForegroundBrush = new SolidColorBrush(System.Windows.Media.Colors.White),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.White),
            };

            DirectoryButton.Command.OnExecute += SelectedDirectory_Click;

            ProceedButton = new ButtonBinding()
            {
                Content = "Proceed",
                BackgroundBrush = new SolidColorBrush(Color.FromRgb(80, 152, 127)),
                ForegroundBrush = new SolidColorBrush(System.Windows.Media.Colors.White),
            };

            ProceedButton.Command.OnExecute += Proceed_Click;
        }

        public void OnLoaded(InstallWindow p_InstallWindow)
        {
            m_InstallWindow = p_InstallWindow;
        }

        private void SelectedDirectory_Click()
        {
            var folderBrowserDialog = new FolderBrowserDialog
            {
                Title = "Select the game installation's parent folder",
                InitialFolder = m_SelectedDirectoryPath,
                AllowMultiSelect = false,
            };

            // The dialog's owner is the install window wrapped by WPFToWin32Interop; before
            // OnLoaded runs that field is null.
            var dialogResult = folderBrowserDialog.ShowDialog(new WPFToWin32Interop(m_InstallWindow));
            if (dialogResult == DialogResult.OK)
            {
                SelectedDirectoryPath = folderBrowserDialog.SelectedFolder;
                RefreshRemainingSize();
            }

            folderBrowserDialog.Dispose();
            // Reactivates the install window after the dialog closes, whether or not a folder was
            // chosen.
            m_InstallWindow?.Activate();
        }

        private void RefreshRemainingSize()
        {
            RemainingSize.Text = CalculateRemainingSize(out var l_Result);
            RemainingSize.ForegroundBrush = (l_Result < m_DepotInstance.InstallationSize) ? new SolidColorBrush(System.Windows.Media.Colors.Red) : new SolidColorBrush(System.Windows.Media.Colors.LimeGreen);
        }

        private void Proceed_Click()
        {
            // The install receives the full path including the game folder; a non-Success result
            // is shown by its enum name and the install window stays open.
            var res = m_DepotInstance.DoInstall(m_SelectedDirectoryPath);
            if (res != DepotInstance.EInstallResult.Success)
            {
                var message = $"Install aborted, reason: {res}";
                var window = new MessageWindow(m_InstallWindow, message, null, true);
                window.ShowDialog();
            }
            else
            {
                m_InstallWindow?.Close();
            }
        }

        private string CalculateRemainingSize(out long o_RemainingSize)
        {
            o_RemainingSize = 0L;

            // Only paths whose second character is a colon, such as C:\Games, are measured; UNC or
            // relative paths give Unknown.
            if (string.IsNullOrEmpty(m_SelectedDirectoryPath) || m_SelectedDirectoryPath.Length < 2 || m_SelectedDirectoryPath[1] != ':')
            {
                return "Remaining size: Unknown";
            }

            try
            {
                var driveInfo = new DriveInfo(m_SelectedDirectoryPath);
                o_RemainingSize = driveInfo.AvailableFreeSpace;

                var gb = ToGB(o_RemainingSize, true);
                return "Remaining size: " + gb + "GB";
            }
            catch (Exception)
            {
                // Any failure reading the drive, such as one that does not exist or is not ready,
                // reports Unknown with o_RemainingSize left at 0.
                return "Remaining size: Unknown";
            }
        }

        private static string ToGB(long p_Value, bool p_ShouldRound)
        {
            float value = (float)p_Value / 1024 / 1024 / 1024;
            if (p_ShouldRound && value < 1f)
            {
                value = 1f;
            }

            // Truncates rather than rounds to two decimals: 1610612736 bytes gives 1.5 and prints
            // 1.50, 3220000000 bytes gives about 2.9988 and prints 2.99; with p_ShouldRound,
            // 524288000 bytes (about 0.49) is raised to 1.00.
            return ((int)(value * 100) / 100f).ToString("0.00");
        }
    }
}
