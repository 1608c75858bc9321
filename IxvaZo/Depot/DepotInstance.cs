/*
 * Keeps one depot installed, up to date and startable, as a state machine over EStatus that the
 * caller moves forward by calling Update() again and again. Each slow step runs as a Task started
 * through StartStep. Update, under m_Lock, waits until that task is done, then either sends its
 * fault to OnStepFailed or uses the status the step ran under to pick the next status or step. The
 * Do methods are the user's actions: they check the status, the disk and running processes, then
 * set a status or start a step for Update to carry on. Scan finds the build files that differ, and
 * Download fetches only those.
 */
using IxvaZo.BuildManifest;
using IxvaZo.Localization;
using IxvaZo.Models;
using IxvaZo.Network;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace IxvaZo.Depot
{
    /// <summary>
    /// One depot on the CDN and its install folder. Depot 0 is the launcher, installed in
    /// Constants.LauncherInstallPath; any other depot is a game installed where its DepotConfig
    /// says. Update() never blocks: each slow step runs as a background task, and the next call
    /// after it is done moves on to the next status.
    /// </summary>
    public class DepotInstance : IDisposable
    {
        /// <summary>
        /// The fetching statuses come first: callers compare with > FetchingDepotManifest.
        /// </summary>
        public enum EStatus
        {
            NotInitialized,
            /// <summary>
            /// FetchingCdnInfo through Scanning must stay next to each other and in this order,
            /// since IsBusy tests them as one range.
            /// </summary>
            FetchingCdnInfo,
            FetchingDepotManifest,
            FetchingBuildManifest,
            Scanning,
            Installable,
            /// <summary>
            /// Updatable is for a game with files to fetch; UpdateAvailable is for the launcher,
            /// depot 0.
            /// </summary>
            Updatable,
            UpdateAvailable,
            Updating,
            /// <summary>
            /// Only the launcher lands here when a download fails; a game goes to Error instead.
            /// </summary>
            UpdateFailed,
            Ok,
            NotOk,
            UpdateConsumed,
            Playable,
            /// <summary>
            /// PlaySetup through PlayRunGame must stay next to each other, since IsPlaying tests
            /// them as one range.
            /// </summary>
            PlaySetup,
            PlayRuntimeInstall,
            PlayFilesCreation,
            PlayRunGame,
            Error,
        }

        public enum EInstallResult { Success, NotInstallable, InvalidPath, NotEnoughFreeSpaceOnDisk }
        public enum EUpdateResult { Success, GameIsRunning, NotEnoughFreeSpaceOnDisk, Error }
        public enum EScanResult { Success, GameIsRunning, Error }
        public enum EPlayResult { Success, NotUpdated, Error }
        public enum EUninstallResult { Success, GameIsRunning, Error }

        private readonly uint m_DepotID;
        private readonly DepotConfig m_DepotConfig;
        /// <summary>
        /// Update and every Do method hold this lock, so their status changes don't interleave; the
        /// step tasks themselves run without it.
        /// </summary>
        private readonly object m_Lock = new object();
        /// <summary>
        /// Failures of play steps, kept apart from LatestError; OnStepFailed fills it and
        /// TryPopPlayError empties it.
        /// </summary>
        private readonly ConcurrentQueue<string> m_PlayErrors = new ConcurrentQueue<string>();
        /// <summary>
        /// FetchCDNConfiguration picks this region, and every later URL is built from it.
        /// </summary>
        private CDNConfiguration.Region m_CDNRegion;
        private DepotBuildManifest m_BuildManifest;
        /// <summary>
        /// Build files whose local copy is missing or differs. Scan replaces the list, DoInstall
        /// fills it with every file, and a finished update clears it.
        /// </summary>
        private List<DepotBuildManifest.FileEntry> m_FilesToFetch = new List<DepotBuildManifest.FileEntry>();
        /// <summary>
        /// The step that is running or has just finished; null when none is pending.
        /// </summary>
        private Task m_Step;
        /// <summary>
        /// This flag only stops Update; a step that is already running goes on to its end.
        /// </summary>
        private bool m_Disposed;

        public EStatus Status { get; private set; } = EStatus.NotInitialized;
        public string LatestError { get; private set; }
        public DepotManifest DepotManifest { get; private set; }

        /// <summary>
        /// 0 to 100. While fetching: the current fetch. Scanning: files checked of files in the
        /// build. Updating: bytes fetched of bytes to fetch.
        /// </summary>
        public double Progress { get; private set; }
        /// <summary>
        /// Value and maximum behind Progress: files while scanning, bytes while updating.
        /// </summary>
        public long ProgressV { get; private set; }
        public long ProgressM { get; private set; }

        /// <summary>
        /// Null or empty for a game that isn't installed, which Update, DoScan and DoUninstall
        /// treat as not installed.
        /// </summary>
        public string InstallPath => m_DepotID == 0 ? Constants.LauncherInstallPath : m_DepotConfig.InstallFolder;
        public string BuildVersionText => DepotManifest?.BuildVersionText;
        public string[] StartOptions => DepotManifest?.StartOptions ?? Array.Empty<string>();
        /// <summary>
        /// The saved choice, else the first option the manifest offers, else null.
        /// </summary>
        public string SelectedStartOption => string.IsNullOrEmpty(m_DepotConfig.SelectedStartOption) ? StartOptions.FirstOrDefault() : m_DepotConfig.SelectedStartOption;
        /// <summary>
        /// The sum of every file size in the build, or 0 before the build manifest arrives;
        /// DoInstall checks free space against it.
        /// </summary>
        public long InstallationSize => m_BuildManifest?.Files.Sum(x => x.Size) ?? 0;

        public DepotInstance(uint p_DepotID)
        {
            m_DepotID = p_DepotID;
            m_DepotConfig = new DepotConfig(p_DepotID);
        }

        public void Update()
        {
            lock (m_Lock)
            {
                // Returns at once while a step runs, so callers can poll as often as they like.
                if (m_Disposed || (m_Step != null && !m_Step.IsCompleted))
                    return;

                // Clearing the step here means a finished step is handled only once.
                Task l_Done = m_Step;
                m_Step = null;
                if (l_Done != null && l_Done.IsFaulted)
                {
                    // Task.Run wraps the step's exception in an AggregateException; the inner one
                    // carries the message shown to the user.
                    OnStepFailed(l_Done.Exception.InnerException);
                    return;
                }

                // Status still names the step that just finished, as StartStep set it, so each
                // case picks what follows that step. For example, when FetchingCdnInfo is done,
                // FetchingDepotManifest starts. Statuses with no case, such as Playable or Error,
                // wait for a Do method.
                switch (Status)
                {
                    case EStatus.NotInitialized:
                        StartStep(EStatus.FetchingCdnInfo, FetchCDNConfiguration);
                        break;
                    case EStatus.FetchingCdnInfo:
                        StartStep(EStatus.FetchingDepotManifest, () => DepotManifest = Fetch<DepotManifest>("depot manifest", Constants.GetDepotManifestBuildURL(m_CDNRegion, m_DepotID)));
                        break;
                    case EStatus.FetchingDepotManifest:
                        StartStep(EStatus.FetchingBuildManifest, () => m_BuildManifest = Fetch<DepotBuildManifest>("build manifest", Constants.GetDepotBuildManifestURL(m_CDNRegion, m_DepotID, DepotManifest.BuildNumber)));
                        break;
                    case EStatus.FetchingBuildManifest:
                        // A game with no install folder is not scanned and waits for DoInstall;
                        // the launcher always has its folder.
                        if (m_DepotID != 0 && string.IsNullOrEmpty(InstallPath))
                            Status = EStatus.Installable;
                        else
                            StartStep(EStatus.Scanning, Scan);
                        break;
                    case EStatus.Scanning:
                        // Example: a game scan that found two differing files gives Updatable, and
                        // one that found none gives Playable.
                        if (m_DepotID == 0)
                            Status = m_FilesToFetch.Count == 0 ? EStatus.Ok : EStatus.UpdateAvailable;
                        else
                            Status = m_FilesToFetch.Count == 0 ? EStatus.Playable : EStatus.Updatable;
                        break;
                    case EStatus.Updating:
                        // Both values are saved together so that DoPlay, which checks both,
                        // accepts this build even after a restart.
                        m_DepotConfig.InstalledBuild = DepotManifest.BuildNumber;
                        m_DepotConfig.UpdateComplete = true;
                        m_DepotConfig.Save();
                        m_FilesToFetch.Clear();
                        Status = m_DepotID == 0 ? EStatus.Ok : EStatus.Playable;
                        break;
                    case EStatus.PlaySetup:
                        // The runtime installer runs only until it has succeeded once, as
                        // RuntimeInstalled records.
                        if (!string.IsNullOrEmpty(DepotManifest.Runtime) && !m_DepotConfig.RuntimeInstalled)
                            StartStep(EStatus.PlayRuntimeInstall, InstallRuntime);
                        else
                            StartStep(EStatus.PlayFilesCreation, CreateFiles);
                        break;
                    case EStatus.PlayRuntimeInstall:
                        StartStep(EStatus.PlayFilesCreation, CreateFiles);
                        break;
                    case EStatus.PlayFilesCreation:
                        StartStep(EStatus.PlayRunGame, () => StartInInstallPath(DepotManifest.Executable));
                        break;
                    // The game was started without waiting for it to exit, so the depot is
                    // Playable again right away.
                    case EStatus.PlayRunGame:
                        Status = EStatus.Playable;
                        break;
                }
            }
        }

        public EInstallResult DoInstall(string p_Path)
        {
            lock (m_Lock)
            {
                // Only a game without an install folder reaches Installable.
                if (Status != EStatus.Installable)
                    return EInstallResult.NotInstallable;

                try
                {
                    // CreateDirectory throws on a malformed or unwritable path, which is reported
                    // as InvalidPath.
                    Directory.CreateDirectory(p_Path);
                }
                catch (Exception)
                {
                    return EInstallResult.InvalidPath;
                }

                // Compares the free space on the path's drive with the size of the whole build.
                if (FreeSpace(p_Path) < InstallationSize)
                    return EInstallResult.NotEnoughFreeSpaceOnDisk;

                // This is kept in memory here and written to disk by the Save in StartUpdating.
                m_DepotConfig.InstallFolder = p_Path;
                // A fresh install fetches every file of the build without scanning the folder
                // first.
                m_FilesToFetch = m_BuildManifest.Files.ToList();
                StartUpdating();
                return EInstallResult.Success;
            }
        }

        public EUpdateResult DoUpdate()
        {
            lock (m_Lock)
            {
                // Only Updatable and UpdateAvailable come with a scanned list of files to fetch.
                if (Status != EStatus.Updatable && Status != EStatus.UpdateAvailable)
                    return EUpdateResult.Error;
                if (IsGameRunning())
                    return EUpdateResult.GameIsRunning;
                // Only the bytes still to fetch count here, not the whole build.
                if (FreeSpace(InstallPath) < m_FilesToFetch.Sum(x => x.Size))
                    return EUpdateResult.NotEnoughFreeSpaceOnDisk;

                StartUpdating();
                return EUpdateResult.Success;
            }
        }

        public EScanResult DoScan()
        {
            lock (m_Lock)
            {
                // Refused while fetching, scanning, updating or playing.
                if (IsBusy())
                    return EScanResult.Error;

                // The manifests were never fetched: fetch them again, then scan if installed.
                if (m_BuildManifest == null)
                {
                    LatestError = null;
                    Status = EStatus.NotInitialized;
                    return EScanResult.Success;
                }
                // A game without an install folder has nothing to scan.
                if (string.IsNullOrEmpty(InstallPath))
                    return EScanResult.Error;
                if (IsGameRunning())
                    return EScanResult.GameIsRunning;

                // This is the way out of Error: the error is cleared, and the scan's result picks
                // the next status in Update.
                LatestError = null;
                StartStep(EStatus.Scanning, Scan);
                return EScanResult.Success;
            }
        }

        public EPlayResult DoPlay()
        {
            lock (m_Lock)
            {
                // The last download must have finished, and InstalledBuild must equal the build
                // the manifest names now.
                if (Status != EStatus.Playable || !m_DepotConfig.UpdateComplete || m_DepotConfig.InstalledBuild != DepotManifest.BuildNumber)
                    return EPlayResult.NotUpdated;
                if (string.IsNullOrEmpty(DepotManifest.Executable) || !File.Exists(Path.Combine(InstallPath, DepotManifest.Executable)))
                    return EPlayResult.Error;

                // No step starts here; the next Update sees PlaySetup and starts either the
                // runtime install or file creation.
                Status = EStatus.PlaySetup;
                return EPlayResult.Success;
            }
        }

        public EUninstallResult DoUninstall()
        {
            lock (m_Lock)
            {
                // Refused for a game that isn't installed and while any step runs.
                if (string.IsNullOrEmpty(InstallPath) || IsBusy())
                    return EUninstallResult.Error;
                if (IsGameRunning())
                    return EUninstallResult.GameIsRunning;

                try
                {
                    if (Directory.Exists(InstallPath))
                        Directory.Delete(InstallPath, true);
                }
                catch (Exception l_Exception)
                {
                    LatestError = "Failed to delete " + InstallPath + ": " + l_Exception.Message;
                    return EUninstallResult.Error;
                }

                // The config is cleared and saved so the next start sees the game as not
                // installed; the manifests stay in memory, so DoInstall can follow without a new
                // fetch.
                m_DepotConfig.InstallFolder = null;
                m_DepotConfig.InstalledBuild = 0;
                m_DepotConfig.UpdateComplete = false;
                m_DepotConfig.RuntimeInstalled = false;
                m_DepotConfig.Save();
                Status = EStatus.Installable;
                return EUninstallResult.Success;
            }
        }

        public bool TryPopPlayError(out string p_Error)
        {
            // Returns one message per call, and false once the queue is empty.
            return m_PlayErrors.TryDequeue(out p_Error);
        }

        public void SetSelectedStartOption(string p_Option)
        {
            // Saved at once; CreateFiles reads it at the next play.
            m_DepotConfig.SelectedStartOption = p_Option;
            m_DepotConfig.Save();
        }

        public void Dispose()
        {
            // Neither waits for m_Step nor stops it.
            m_Disposed = true;
        }

        private void StartStep(EStatus p_Status, Action p_Step)
        {
            // Status is set before the task starts, so IsBusy reports the step as running from
            // this point on.
            Status = p_Status;
            Progress = 0;
            m_Step = Task.Run(p_Step);
        }

        private void StartUpdating()
        {
            // UpdateComplete is saved as false before any file is written, so an update cut short
            // leaves DoPlay refusing until a later update finishes.
            m_DepotConfig.UpdateComplete = false;
            m_DepotConfig.Save();
            ProgressV = 0;
            ProgressM = m_FilesToFetch.Sum(x => x.Size);
            StartStep(EStatus.Updating, Download);
        }

        /// <summary>
        /// Runs inside Update while Status still names the failed step.
        /// </summary>
        private void OnStepFailed(Exception p_Exception)
        {
            // A failed play step only queues its message and returns to Playable, leaving
            // LatestError as it was.
            if (IsPlaying())
            {
                m_PlayErrors.Enqueue(p_Exception.Message);
                Status = EStatus.Playable;
                return;
            }

            LatestError = p_Exception.Message;
            // For example, a failed launcher download gives UpdateFailed, while a failed game
            // download or any failed fetch or scan gives Error.
            Status = (m_DepotID == 0 && Status == EStatus.Updating) ? EStatus.UpdateFailed : EStatus.Error;
        }

        private bool IsBusy()
        {
            // NotInitialized and every settled status count as idle.
            return (Status >= EStatus.FetchingCdnInfo && Status <= EStatus.Scanning) || Status == EStatus.Updating || IsPlaying();
        }

        private bool IsPlaying()
        {
            return Status >= EStatus.PlaySetup && Status <= EStatus.PlayRunGame;
        }

        private bool IsGameRunning()
        {
            // The launcher never counts as running. Any process named like the executable without
            // its extension matches, so "bin/Game.exe" is looked up as "Game".
            return m_DepotID != 0 && !string.IsNullOrEmpty(DepotManifest?.Executable)
                && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(DepotManifest.Executable)).Length > 0;
        }

        private static long FreeSpace(string p_Path)
        {
            // The path is made absolute first, so a relative path is measured on the drive of the
            // current directory.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(p_Path))).AvailableFreeSpace;
        }

        private void FetchCDNConfiguration()
        {
            CDNConfiguration l_Configuration = Fetch<CDNConfiguration>("CDN configuration", Constants.GetCDNConfigurationURL());
            // Takes the region matching the current one, else the first listed; an empty list
            // makes First throw, which fails the step.
            m_CDNRegion = l_Configuration.Regions.FirstOrDefault(x => x.Name == Globalization.GetCurrentRegion()) ?? l_Configuration.Regions.First();
        }

        private T Fetch<T>(string p_What, string p_URL)
        {
            using MemoryStream l_Output = new MemoryStream();
            BNetHttpResponse l_Response = BNetHttpClient.GlobalClient.Get(new Uri(p_URL), l_Output, false, (int p_Try, int p_TryMax, ulong p_Downloaded, ulong? p_Size) =>
            {
                // Progress moves only when the size is known; a null size makes this comparison
                // false.
                if (p_Size > 0)
                    Progress = p_Downloaded * 100.0 / p_Size.Value;
            });
            ThrowIfFailed(l_Response, p_What);
            // The whole body is held in memory, then read as UTF-8 JSON.
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(l_Output.ToArray()));
        }

        private static void ThrowIfFailed(BNetHttpResponse p_Response, string p_What)
        {
            if (p_Response == null || !p_Response.IsSuccessStatusCode)
                throw new Exception($"Failed to fetch {p_What}: {(int?)p_Response?.StatusCode} {p_Response?.ReasonPhrase}");
        }

        private void Scan()
        {
            // The list is built locally and swapped in at the end, so m_FilesToFetch is never seen
            // half-filled.
            List<DepotBuildManifest.FileEntry> l_FilesToFetch = new List<DepotBuildManifest.FileEntry>();
            ProgressV = 0;
            ProgressM = m_BuildManifest.Files.Length;
            foreach (DepotBuildManifest.FileEntry l_File in m_BuildManifest.Files)
            {
                if (!FileMatches(Path.Combine(InstallPath, l_File.Path), l_File))
                    l_FilesToFetch.Add(l_File);

                ProgressV++;
                // Example: 3 files checked out of 12 gives 25. An empty build never enters the
                // loop, so there is no division by zero.
                Progress = ProgressV * 100.0 / ProgressM;
            }
            m_FilesToFetch = l_FilesToFetch;
        }

        private static bool FileMatches(string p_Path, DepotBuildManifest.FileEntry p_File)
        {
            // The size check comes first, so only files of the right length get hashed.
            if (!File.Exists(p_Path) || new FileInfo(p_Path).Length != p_File.Size)
                return false;

            using FileStream l_Stream = File.OpenRead(p_Path);
            // Convert.ToHexString yields upper case, so the comparison ignores case and the
            // manifest's hex may be either.
            return string.Equals(Convert.ToHexString(SHA256.HashData(l_Stream)), p_File.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        private void Download()
        {
            foreach (DepotBuildManifest.FileEntry l_File in m_FilesToFetch)
            {
                string l_Path = Path.Combine(InstallPath, l_File.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(l_Path));

                // The bytes of earlier files. Example: with files of 100 and 50 bytes, 20 bytes
                // into the second file ProgressV is 120 of 150, which gives 80.
                long l_Before = ProgressV;
                using FileStream l_Output = new FileStream(l_Path, FileMode.Create, FileAccess.Write);
                BNetHttpResponse l_Response = BNetHttpClient.GlobalClient.Get(new Uri(Constants.GetDepotBuildFileDownloadURLFull(m_CDNRegion, m_DepotID, DepotManifest.BuildNumber, l_File.Path)), l_Output, false, (int p_Try, int p_TryMax, ulong p_Downloaded, ulong? p_Size) =>
                {
                    // Each attempt starts with a report of 0 bytes: a retry writes the file anew.
                    if (p_Downloaded == 0)
                        l_Output.SetLength(0);
                    ProgressV = l_Before + (long)p_Downloaded;
                    // ProgressM is 0 when there is nothing to fetch, which shows as 100.
                    Progress = ProgressM == 0 ? 100 : ProgressV * 100.0 / ProgressM;
                });
                // A failed file ends the loop: the files after it are not fetched, and
                // UpdateComplete stays false.
                ThrowIfFailed(l_Response, l_File.Path);
            }
        }

        private void InstallRuntime()
        {
            using Process l_Process = StartInInstallPath(DepotManifest.Runtime);
            // The step waits for the installer to exit.
            l_Process.WaitForExit();
            // A nonzero exit code fails the step, which OnStepFailed turns into a play error.
            // RuntimeInstalled stays false, so the next play runs the installer again.
            if (l_Process.ExitCode != 0)
                throw new Exception($"The runtime install failed with exit code {l_Process.ExitCode}");

            m_DepotConfig.RuntimeInstalled = true;
            m_DepotConfig.Save();
        }

        private Process StartInInstallPath(string p_File)
        {
            // Paths from the manifest are relative to the install folder, which is also the
            // working directory.
            return Process.Start(new ProcessStartInfo(Path.Combine(InstallPath, p_File)) { WorkingDirectory = InstallPath });
        }

        private void CreateFiles()
        {
            // When the manifest names no file, nothing is written.
            if (!string.IsNullOrEmpty(DepotManifest.StartOptionFile))
                File.WriteAllText(Path.Combine(InstallPath, DepotManifest.StartOptionFile), SelectedStartOption);
        }
    }
}
