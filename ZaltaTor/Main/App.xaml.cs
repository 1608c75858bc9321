/*
 * Starts the launcher as a single instance and routes each start by the folder the running
 * executable sits in. A copy in a user folder installs itself into the install folder and restarts
 * from there. The install copy refreshes the working copy and starts it elevated. The working
 * copy, or a development build run as a .dll, checks for launcher updates and opens the main
 * window. A named mutex in a static field lets a second start find the first. Every route that
 * does not end in the main window releases that mutex and exits the process.
 */
using IWshRuntimeLibrary;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using IxvaZo;
using IxvaZo.Depot;
using ZaltaTor.Components.GameCard;
using ZaltaTor.Components.NewsFeed;
using ZaltaTor.Services;

namespace ZaltaTor.Main;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    #region Fields

    /// <summary>
    /// Every launcher process opens the mutex by this name, which is how a later start sees that an
    /// earlier one is still holding it.
    /// </summary>
    private static string s_MutexName = "ZaltaTorV3";
    /// <summary>
    /// Set once in OnStartup and cleared by SafeReleaseMutex, so later release calls find null and
    /// do nothing through the null-conditional calls.
    /// </summary>
    private static Mutex? s_Mutex;

    #endregion

    #region Methods

    [DllImport("User32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);

    /// <summary>
    /// Any exception from release or dispose is swallowed, so every exit path can call this without
    /// guarding it; a not-owned mutex makes ReleaseMutex throw, for example.
    /// </summary>
    public static void SafeReleaseMutex()
    {
        try
        {
            s_Mutex?.ReleaseMutex();
            s_Mutex?.Dispose();
            s_Mutex = null;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Order matters: the folders are ensured and the start is logged, then the mutex is taken,
    /// then the route is chosen from the executable's location.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs p_EventArgs)
    {
        // Both target folders are created before routing, so the copies into them below have a
        // destination.
        if (!Directory.Exists(Constants.LauncherInstallPath))
        {
            Directory.CreateDirectory(Constants.LauncherInstallPath);
        }
        if (!Directory.Exists(Constants.LauncherWorkingPath))
        {
            Directory.CreateDirectory(Constants.LauncherWorkingPath);
        }

        Logger.Log(ELogLevel.Info, "[App][OnStartup] =========================================================");
        Logger.Log(ELogLevel.Info, "[App][OnStartup] Started");
        Logger.Log(ELogLevel.Info, "[App][OnStartup] Path: " + GetCurrentExeFullPath());
        Logger.Log(ELogLevel.Info, "[App][OnStartup] Args: [" + String.Join("],[", p_EventArgs.Args) + "]");
        Logger.Log(ELogLevel.Info, $"[App][OnStartup] Ver:  [{GetFileVersion(GetCurrentExeFullPath())}]");
        Logger.Log(ELogLevel.Info, "[App][OnStartup] =========================================================");

        #region Mutex management
        // With initiallyOwned true, a newly created mutex is already owned by this process. An
        // existing one is not owned and must be waited for.
        s_Mutex = new (true, s_MutexName, out bool l_CreatedNew);

        // The wait gives an exiting holder up to 1000 ms to let go. If it succeeds, startup
        // continues owning the mutex.
        if (!l_CreatedNew && !s_Mutex.WaitOne(1000)) // Mutex already exist
        {
            Logger.Log(ELogLevel.Info, $"[App][OnStartup] Mutex already exit, wait failed");
            Process l_CurrentProcess = Process.GetCurrentProcess();
            // Matches every process with the launcher's executable name, whatever folder it runs
            // from.
            foreach (Process l_Process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Constants.ExecutableName)))
            {
                // Only a copy running from the working folder counts as the open launcher, since
                // copies in other folders only relaunch. A copy whose module this one may not read,
                // as the elevated working copy seen from one that isn't elevated, counts as well.
                // If no such process is found, startup continues.
                bool l_IsWorkingCopy;
                try
                {
                    // Compared with IsSamePath, so letter case and slash direction do not matter.
                    l_IsWorkingCopy = l_Process.MainModule != null &&
                        l_Process.MainModule.FileName != null &&
                        IsSamePath(Path.GetDirectoryName(l_Process.MainModule.FileName), Constants.LauncherWorkingPath);
                }
                catch (Win32Exception)
                {
                    l_IsWorkingCopy = true;
                }

                // The current process has the same name, so it is skipped by id.
                if (l_Process.Id != l_CurrentProcess.Id && l_IsWorkingCopy)
                {
                    // Bring the window to front
                    SetForegroundWindow(l_Process.MainWindowHandle);
                    Logger.Log(ELogLevel.Info, $"[App][OnStartup] Bringing process {l_Process.Id} window to front");

                    // Release mutex before exiting
                    SafeReleaseMutex();
                    // Environment.Exit ends the process without raising OnExit, which is why the
                    // mutex is released just before it.
                    Environment.Exit(0);
                    return;
                }
            }
        }

        // Only the working-folder route can set this to true. The install and user-folder routes
        // always end in an exit after they launch the next copy.
        bool l_ContinueStart = false;

        // The development check comes first, so a .dll build takes the full UI route from any
        // folder. Any location other than the two target folders is treated as a user folder.
        if (IsDevEnv() || IsInTargetWorkingDirectory())
        {
            l_ContinueStart = await OnStartupFromWorkingDir(p_EventArgs);
        }
        else if (IsInTargetInstallDirectory())
        {
            OnStartupFromInstallDir();
        }
        else if (!IsDevEnv())
        {
            OnStartupFromUserDir();
        }

        // This exit also skips OnExit, so the mutex is released first.
        if (l_ContinueStart == false)
        {
            SafeReleaseMutex();
            Environment.Exit(0);
        }
        #endregion
    }

    /// <summary>
    /// On a normal shutdown, such as the main window closing, the mutex is released here. Calling
    /// it after an earlier release is harmless.
    /// </summary>
    protected override void OnExit(ExitEventArgs p_E)
    {
        SafeReleaseMutex();
        base.OnExit(p_E);
    }

    /// <summary>
    /// Returns true only when the main window has been opened. False tells OnStartup to release the
    /// mutex and exit.
    /// </summary>
    private async Task<bool> OnStartupFromWorkingDir(StartupEventArgs p_EventArgs)
    {
        try
        {
            // A failure to create shortcuts is ignored, so it never blocks the launcher from
            // starting.
            AddShortcut(GetTargetWorkingExeFullPath());
        }
        catch (Exception)
        {

        }

        // The base startup runs only on this route, before the update routine that receives this
        // App.
        base.OnStartup(p_EventArgs);

        (bool l_Stopped, bool l_UpdateSelf) = await Services.LauncherUpdateService.UpdateLauncherRoutine(this);

        // A stopped update returns false, so the process exits without a main window.
        if (l_Stopped)
        {
            Logger.Log(ELogLevel.Info, "[App][OnStartupFromWorkingDir] Update stopped");
            return false;
        }
        else if (IsDevEnv() == false && l_UpdateSelf == true)
        {
            // RestartLauncher starts the install-folder copy, which then refreshes the working
            // copy from itself. A development build never restarts here.
            RestartLauncher();
            return false;
        }
        else
        {
            // The new main window is shown before the previous one is closed, so the application
            // never has zero open windows in between, which WPF can treat as a reason to shut
            // down, depending on its shutdown mode.
            Window l_BackupMW = MainWindow;
            StartMainWindow();
            l_BackupMW?.Close();

            return true;
        }
    }

    private void OnStartupFromInstallDir()
    {
        bool l_WorkingFileExist = File.Exists(GetTargetWorkingExeFullPath());

        Version l_CurrentFileVersion = GetFileVersion(GetCurrentExeFullPath());
        Version l_WorkingFileVersion = l_WorkingFileExist ? GetFileVersion(GetTargetWorkingExeFullPath()) : new Version(0, 0, 0, 0);

        bool l_ShouldInstall = l_WorkingFileExist == false || l_CurrentFileVersion > l_WorkingFileVersion;

        Logger.Log(ELogLevel.Info, $"[App][OnStartupFromInstallDir] WorkingFileExist   {l_WorkingFileExist}");
        Logger.Log(ELogLevel.Info, $"[App][OnStartupFromInstallDir] InstallFileVersion {l_CurrentFileVersion}");
        Logger.Log(ELogLevel.Info, $"[App][OnStartupFromInstallDir] WorkingFileVersion {l_WorkingFileVersion}");
        Logger.Log(ELogLevel.Info, $"[App][OnStartupFromInstallDir] ShouldInstall      {l_ShouldInstall}");

        if (l_ShouldInstall)
        {
            try
            {
                // Waits about eleven seconds at most for a running working copy to free its file.
                // If it stays busy, the method returns here and no working copy is started.
                if (File.Exists(GetTargetWorkingExeFullPath()) &&
                    !WaitForLockedFile(GetTargetWorkingExeFullPath()))
                {
                    Logger.Log(ELogLevel.Info, $"[App][OnStartupFromInstallDir] Failed to install launcher: File is busy");
                    new MessageWindow(MainWindow, $"Failed to install launcher: File is busy").ShowDialog();
                    return;
                }
                else
                {
                    // On this route the install path is this executable's own path.
                    File.Copy(GetTargetInstallExeFullPath(), GetTargetWorkingExeFullPath(), true);
                }
            }
            catch (Exception l_Exception)
            {
                Logger.Log(ELogLevel.Info, $"[App][OnStartupFromInstallDir] Failed to install launcher: {l_Exception}");
                // A failed copy is reported but is not fatal: the existing working copy is still
                // started below.
                new MessageWindow(MainWindow, $"Failed to install launcher: {l_Exception}").ShowDialog();
            }
        }

        try
        {
            // The "runas" verb, which needs UseShellExecute, asks Windows to start the process
            // elevated. If the user declines the prompt, Start throws, and that is caught below.
            Process l_NewProcess = new Process
            {
                StartInfo = new ProcessStartInfo(GetTargetWorkingExeFullPath())
                {
                    UseShellExecute = true,
                    Verb = "runas"
                }
            };
            // Start returns false when no new process was started, and that is treated as a
            // failure.
            if (l_NewProcess.Start() == false) throw new Exception("Failed to start process");
        }
        catch (Exception l_Exception)
        {
            Logger.Log(ELogLevel.Info, $"[App][OnStartupFromInstallDir] Failed to start launcher: {l_Exception}");
            new MessageWindow(MainWindow, $"Failed to start launcher: {l_Exception}").ShowDialog();
        }
    }

    /// <summary>
    /// Copies this executable into the install folder when the install copy is missing or older,
    /// then starts the install copy, which carries on the chain.
    /// </summary>
    private void OnStartupFromUserDir()
    {
        bool l_InstallFileExist = File.Exists(GetTargetInstallExeFullPath());

        Version l_CurrentFileVersion = GetFileVersion(GetCurrentExeFullPath());
        Version l_InstallFileVersion = l_InstallFileExist ? GetFileVersion(GetTargetInstallExeFullPath()) : new Version(0, 0, 0, 0);

        bool l_ShouldInstall = l_InstallFileExist == false || l_CurrentFileVersion > l_InstallFileVersion;

        Logger.Log(ELogLevel.Info, $"[App][OnStartupFromUserDir] InstallFileExist   {l_InstallFileExist}");
        Logger.Log(ELogLevel.Info, $"[App][OnStartupFromUserDir] CurrentFileVersion {l_CurrentFileVersion}");
        Logger.Log(ELogLevel.Info, $"[App][OnStartupFromUserDir] InstallFileVersion {l_InstallFileVersion}");
        Logger.Log(ELogLevel.Info, $"[App][OnStartupFromUserDir] ShouldInstall      {l_ShouldInstall}");

        // Stays true when no copy is needed, so an up-to-date install copy is still launched.
        bool l_InstallSuccess = true;

        if (l_ShouldInstall)
        {
            try
            {
                if (File.Exists(GetTargetInstallExeFullPath()) &&
                    !WaitForLockedFile(GetTargetInstallExeFullPath()))
                {
                    Logger.Log(ELogLevel.Info, $"[App][OnStartupFromUserDir] Failed to install launcher: File is busy");
                    new MessageWindow(MainWindow, $"Failed to install launcher: File is busy").ShowDialog();
                    // A busy install file ends the method without a restart.
                    return;
                }
                else
                {
                    File.Copy(GetCurrentExeFullPath(), GetTargetInstallExeFullPath(), true);
                }
            }
            catch (Exception l_Exception)
            {
                // Unlike the install-folder route, a failed copy here stops the restart.
                l_InstallSuccess = false;
                Logger.Log(ELogLevel.Info, $"[App][OnStartupFromUserDir] Failed to install launcher: {l_Exception}");
                new MessageWindow(MainWindow, $"Failed to install launcher: {l_Exception}").ShowDialog();
            }
        }

        if (l_InstallSuccess) RestartLauncher();
    }

    /// <summary>
    /// Always starts the install-folder copy, whichever route calls it. That copy then decides
    /// whether to refresh the working copy.
    /// </summary>
    private void RestartLauncher()
    {
        Logger.Log(ELogLevel.Info, $"[App][RestartLauncher]");
        try
        {
            Process l_NewProcess = new Process
            {
                StartInfo = new ProcessStartInfo(GetTargetInstallExeFullPath())
                {
                    UseShellExecute = true,
                    Verb = "runas"
                }
            };
            if (l_NewProcess.Start() == false) throw new Exception("Failed to start process");
        }
        catch (Exception l_Exception)
        {
            Logger.Log(ELogLevel.Info, $"[App][RestartLauncher] Failed to restart launcher: {l_Exception}");
            new MessageWindow(MainWindow, $"Failed to restart launcher: {l_Exception}").ShowDialog();
        }  
    }

    private void StartMainWindow()
    {
        SettingsService l_SettingsService = new();
        // The nested new() calls take their types from the MainWindowViewModel constructor, with
        // the game app id passed at the innermost level.
        MainWindowViewModel l_VM = new(new(new(new(Constants.GameAppID)), l_SettingsService), new());
        MainWindow = new Main.MainWindow()
        {
            DataContext = l_VM
        };

        MainWindow.Show();
    }

    /// <summary>
    /// Makes the update window the application's main window and returns the view model bound to
    /// it.
    /// </summary>
    public UpdateWindowViewModel StartUpdateWindow()
    {
        UpdateWindowViewModel l_VM = new();
        UpdateWindow l_Window = new()
        {
            DataContext = l_VM
        };

        MainWindow = l_Window;
        MainWindow.Show();

        return l_VM;
    }

    #endregion

    #region Utility

    private static string GetCurrentExeFullPath()
    {
        // The first command-line argument is the program path, or an empty string when there is
        // none. Under a host that runs the app as a .dll, it is the .dll path, and IsDevEnv relies
        // on that.
        return Environment.GetCommandLineArgs()?.FirstOrDefault() ?? "";
    }

    private static string GetCurrentExeName()
    {
        return Path.GetFileName(GetCurrentExeFullPath());
    }

    private static string GetCurrentExeDirectory()
    {
        return Path.GetDirectoryName(GetCurrentExeFullPath())!;
    }

    private static string GetTargetInstallExeFullPath()
    {
        return Path.Combine(Constants.LauncherInstallPath, Constants.ExecutableName);
    }

    private static string GetTargetWorkingExeFullPath()
    {
        return Path.Combine(Constants.LauncherWorkingPath, Constants.ExecutableName);
    }

    private static bool IsDevEnv()
    {
        return GetCurrentExeName().EndsWith(".dll");
    }

    private static bool IsInTargetInstallDirectory()
    {
        return IsSamePath(GetCurrentExeDirectory(), Constants.LauncherInstallPath);
    }

    private static bool IsInTargetWorkingDirectory()
    {
        return IsSamePath(GetCurrentExeDirectory(), Constants.LauncherWorkingPath);
    }

    private static bool IsSamePath(string p_Path1, string p_Path2)
    {
        // Normalizes both paths: full path, forward slashes, lower case. So "C:\Games\L" and
        // "c:/games/l" compare equal, but a trailing separator on only one side makes them differ.
        p_Path1 = Path.GetFullPath(p_Path1).Replace("\\", "/").ToLower();
        p_Path2 = Path.GetFullPath(p_Path2).Replace("\\", "/").ToLower();
        return p_Path1 == p_Path2;
    }

    private static bool IsFileLocked(string p_Path)
    {
        try
        {
            // Opening for read with FileShare.None fails while any other handle is open, such as
            // the image of a running executable.
            using (FileStream l_FileStream = File.Open(p_Path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                l_FileStream.Close();
            }
        }
        catch (Exception l_Exception)
        {
            // Sharing violations are recognised by their message text and not logged. Every
            // exception, logged or not, counts as locked.
            if (l_Exception.ToString().Contains("used by another process") == false)
            {
                Logger.Log(ELogLevel.Info, $"[App][IsFileLocked] {l_Exception}");
            }

            return true; //file is busy
        }

        return false;
    }

    /// <summary>
    /// return true if file not locked before timeout
    /// </summary>
    /// <param name="p_Path"></param>
    private static bool WaitForLockedFile(string p_Path)
    {
        try
        {
            int l_Counter = 0;
            // Polls once a second. A file that stays locked sleeps eleven times before the counter
            // passes 10 and false is returned. A file that disappears ends the loop as free.
            while (File.Exists(p_Path) && IsFileLocked(p_Path))
            {
                Thread.Sleep(1000);
                l_Counter++;
                if (l_Counter > 10) return false;
            }

            Thread.Sleep(500);
            return true;
        }
        catch (Exception l_Exception)
        {
            Logger.Log(ELogLevel.Info, $"[App][WaitForLockedFile] {l_Exception}");
            return false;
        }
    }

    private Version GetFileVersion(string p_Path)
    {
        try
        {
            FileVersionInfo l_VersionInfo = FileVersionInfo.GetVersionInfo(p_Path);
            if (l_VersionInfo != null && string.IsNullOrEmpty(l_VersionInfo.FileVersion) == false)
            {
                return new Version(l_VersionInfo.FileVersion);
            }
        }
        catch (Exception l_Exception)
        {
            Logger.Log(ELogLevel.Info, $"[App][GetFileVersion] {p_Path}: {l_Exception}");
        }
        return new Version(0, 0, 0, 0);
    }

    /// <summary>
    /// Creates a Start Menu Programs link and a Desktop link to p_Path, each only when missing. An
    /// existing link is left as it is, even if it points elsewhere.
    /// </summary>
    private static void AddShortcut(string p_Path)
    {
        string l_StartMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        string l_DesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        string l_StartMenuProgramsPath = Path.Combine(l_StartMenuPath, "Programs");
        string l_StartMenuZaltaTorLinkPath = Path.Combine(l_StartMenuProgramsPath, "Bratevex EU Launcher.lnk");
        string l_DesktopZaltaTorLinkPath = Path.Combine(l_DesktopPath, "Bratevex EU Launcher.lnk");

        if (Directory.Exists(l_StartMenuProgramsPath) == false)
        {
            Directory.CreateDirectory(l_StartMenuProgramsPath);
        }

        if (File.Exists(l_StartMenuZaltaTorLinkPath) == false)
        {
            // WshShell comes from the Windows Script Host COM library, which writes .lnk files
            // through CreateShortcut and Save.
            WshShell l_Shell = new WshShell();
            IWshShortcut l_Shortcut = (IWshShortcut)l_Shell.CreateShortcut(l_StartMenuZaltaTorLinkPath);

            l_Shortcut.Description = "Bratevex EU Launcher";
            l_Shortcut.TargetPath = p_Path;
            l_Shortcut.Save();
        }

        if (File.Exists(l_DesktopZaltaTorLinkPath) == false)
        {
            WshShell l_Shell = new WshShell();
            IWshShortcut l_Shortcut = (IWshShortcut)l_Shell.CreateShortcut(l_DesktopZaltaTorLinkPath);

            l_Shortcut.Description = "Bratevex EU Launcher";
            l_Shortcut.TargetPath = p_Path;
            l_Shortcut.Save();
        }
    }

    #endregion
}
