/*
 * Tests DepotInstance end to end through CdnDepot, with each game test on its own depot ID (910001
 * to 910006) so that published builds and DepotConfig state never mix between tests. Every test
 * drives the same chain: reset and publish a build, construct a DepotInstance, then call a Do*
 * method. After each call it waits with CdnDepot.WaitFor for the status the next call needs. Depot
 * 0 is the launcher, whose files land in Constants.LauncherInstallPath rather than a chosen
 * folder.
 */
using IxvaZo.Depot;
using static IxvaZo.Depot.DepotInstance;

namespace IxvaZo.Tests
{
    /// <summary>
    /// Runs against the CDN stand-in (stubs/cdn/start), each test with a depot of its own.
    /// </summary>
    public class DepotInstanceTests
    {
        /// <summary>
        /// Maps relative paths to file contents, and "data/level1.dat" lands in a data subfolder.
        /// All text is ASCII, so character counts equal byte counts: 37 + 34 + 9 = 80, the size
        /// checked for InstallationSize.
        /// </summary>
        private static readonly Dictionary<string, string> s_GameFiles = new Dictionary<string, string>
        {
            ["game.sh"] = "#!/bin/sh\necho started > started.txt\n",
            ["runtime.sh"] = "#!/bin/sh\necho ran >> runtime.log\n",
            ["data/level1.dat"] = "level one",
        };

        /// <summary>
        /// game.sh writes started.txt and runtime.sh appends a line to runtime.log, so the play
        /// test can see from disk what ran. The build number parameter lets a test publish build 2
        /// over build 1.
        /// </summary>
        private static DepotManifest GameManifest(uint p_BuildNumber) => new DepotManifest
        {
            BuildNumber = p_BuildNumber,
            BuildVersionText = "Version " + p_BuildNumber,
            DefaultFolder = "Game",
            Executable = "game.sh",
            StartOptions = new[] { "First", "Second" },
            Runtime = "runtime.sh",
            StartOptionFile = "option.txt",
        };

        /// <summary>
        /// Publishes build 1 of the game afresh and waits until the depot can install it.
        /// </summary>
        private static DepotInstance Installable(uint p_DepotID)
        {
            // Reset and Publish must come before the constructor so the new instance finds build 1
            // when it first fetches the manifests.
            CdnDepot.Reset(p_DepotID);
            CdnDepot.Publish(p_DepotID, GameManifest(1), s_GameFiles);
            DepotInstance l_Depot = new DepotInstance(p_DepotID);
            CdnDepot.WaitFor(l_Depot, EStatus.Installable);
            return l_Depot;
        }

        /// <summary>
        /// Builds on Installable and ends only after the depot reaches Playable, so callers can
        /// play, scan or uninstall straight away.
        /// </summary>
        private static DepotInstance Install(uint p_DepotID, string p_Folder)
        {
            DepotInstance l_Depot = Installable(p_DepotID);
            Assert.Equal(EInstallResult.Success, l_Depot.DoInstall(p_Folder));
            CdnDepot.WaitFor(l_Depot, EStatus.Playable);
            return l_Depot;
        }

        [Fact]
        public void Launcher_UpdatesAFileThatDiffers()
        {
            // Depot 0 files are compared against the launcher install path, so writing "old
            // launcher" there first makes the published file differ and leads to UpdateAvailable.
            CdnDepot.Reset(0);
            CdnDepot.Publish(0, new DepotManifest { BuildNumber = 3, BuildVersionText = "3" }, new Dictionary<string, string> { ["launcher-test.txt"] = "new launcher" });
            string l_File = Path.Combine(Constants.LauncherInstallPath, "launcher-test.txt");
            Directory.CreateDirectory(Constants.LauncherInstallPath);
            File.WriteAllText(l_File, "old launcher");

            try
            {
                using DepotInstance l_Depot = new DepotInstance(0);
                CdnDepot.WaitFor(l_Depot, EStatus.UpdateAvailable);
                Assert.Equal(EUpdateResult.Success, l_Depot.DoUpdate());
                CdnDepot.WaitFor(l_Depot, EStatus.Ok);

                Assert.Equal("new launcher", File.ReadAllText(l_File));
            }
            finally
            {
                // Runs even when an assertion fails, so the shared launcher folder does not keep
                // the test file.
                File.Delete(l_File);
            }
        }

        [Fact]
        public void Game_InstallsIntoTheChosenFolder()
        {
            string l_Folder = CdnDepot.NewFolder();
            using DepotInstance l_Depot = Installable(910001);

            // The expected size is the sum of the published contents, 80 here, and it is known
            // before any install.
            Assert.Equal(s_GameFiles.Values.Sum(x => x.Length), l_Depot.InstallationSize);
            Assert.Equal(EInstallResult.Success, l_Depot.DoInstall(l_Folder));
            CdnDepot.WaitFor(l_Depot, EStatus.Playable);

            Assert.Equal("level one", File.ReadAllText(Path.Combine(l_Folder, "data", "level1.dat")));
            // A fresh DepotConfig for the same ID shows that folder, build 1 and completion were
            // stored, not just held in l_Depot.
            DepotConfig l_Config = new DepotConfig(910001);
            Assert.Equal(l_Folder, l_Config.InstallFolder);
            Assert.Equal(1u, l_Config.InstalledBuild);
            Assert.True(l_Config.UpdateComplete);
            Directory.Delete(l_Folder, true);
        }

        [Fact]
        public void Game_RepairsADamagedFileAndSeesANewBuild()
        {
            string l_Folder = CdnDepot.NewFolder();
            using DepotInstance l_Depot = Install(910002, l_Folder);
            // "damaged!!" has 9 characters like "level one", so the scan has to catch a change in
            // content with the size unchanged.
            File.WriteAllText(Path.Combine(l_Folder, "data", "level1.dat"), "damaged!!");

            Assert.Equal(EScanResult.Success, l_Depot.DoScan());
            CdnDepot.WaitFor(l_Depot, EStatus.Updatable);
            Assert.Equal(EUpdateResult.Success, l_Depot.DoUpdate());
            CdnDepot.WaitFor(l_Depot, EStatus.Playable);
            Assert.Equal("level one", File.ReadAllText(Path.Combine(l_Folder, "data", "level1.dat")));

            // Build 2 changes only level1.dat, and a new instance for the same ID must report
            // Updatable against the installed build 1.
            CdnDepot.Publish(910002, GameManifest(2), new Dictionary<string, string>(s_GameFiles) { ["data/level1.dat"] = "level one, build two" });
            using DepotInstance l_Next = new DepotInstance(910002);
            CdnDepot.WaitFor(l_Next, EStatus.Updatable);
            Directory.Delete(l_Folder, true);
        }

        [Fact]
        public void Game_PlaysWithTheRuntimeOnceAndTheSelectedOption()
        {
            string l_Folder = CdnDepot.NewFolder();
            using DepotInstance l_Depot = Install(910003, l_Folder);

            // The scripts have no run bit yet: the runtime install fails and is handed on.
            Assert.Equal(EPlayResult.Success, l_Depot.DoPlay());
            CdnDepot.WaitFor(l_Depot, EStatus.Playable);
            // The runtime failure from the first play is kept until popped, while the status still
            // returns to Playable.
            Assert.True(l_Depot.TryPopPlayError(out string l_Error));
            Assert.False(string.IsNullOrEmpty(l_Error));

            foreach (string l_Script in new[] { "game.sh", "runtime.sh" })
                File.SetUnixFileMode(Path.Combine(l_Folder, l_Script), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            l_Depot.SetSelectedStartOption("Second");
            // Two plays after the run bits are set; runtime.log then holding a single line shows
            // the runtime ran only once.
            for (int l_Play = 0; l_Play < 2; l_Play++)
            {
                Assert.Equal(EPlayResult.Success, l_Depot.DoPlay());
                CdnDepot.WaitFor(l_Depot, EStatus.Playable);
            }

            Assert.False(l_Depot.TryPopPlayError(out _));
            Assert.Single(File.ReadAllLines(Path.Combine(l_Folder, "runtime.log")));
            Assert.Equal("Second", File.ReadAllText(Path.Combine(l_Folder, "option.txt")));
            // The game script runs apart from DoPlay, so this polls for started.txt for up to 10
            // seconds.
            SpinWait.SpinUntil(() => File.Exists(Path.Combine(l_Folder, "started.txt")), TimeSpan.FromSeconds(10));
            Assert.True(File.Exists(Path.Combine(l_Folder, "started.txt")));
            Directory.Delete(l_Folder, true);
        }

        [Fact]
        public void Game_UninstallDeletesTheFolder()
        {
            string l_Folder = CdnDepot.NewFolder();
            using DepotInstance l_Depot = Install(910004, l_Folder);

            Assert.Equal(EUninstallResult.Success, l_Depot.DoUninstall());

            // No wait is needed here: the status is already Installable when DoUninstall returns.
            Assert.Equal(EStatus.Installable, l_Depot.Status);
            Assert.False(Directory.Exists(l_Folder));
            Assert.Null(new DepotConfig(910004).InstallFolder);
        }

        [Fact]
        public void MissingManifest_EndsInErrorWithTheReason()
        {
            // Reset without Publish leaves no manifest, so the fetch gets a 404.
            CdnDepot.Reset(910005);
            using DepotInstance l_Depot = new DepotInstance(910005);

            CdnDepot.WaitFor(l_Depot, EStatus.Error);

            Assert.Contains("depot manifest", l_Depot.LatestError);
            Assert.Contains("404", l_Depot.LatestError);

            // Retry fetches the manifests again.
            CdnDepot.Publish(910005, GameManifest(1), s_GameFiles);
            // The scan clears LatestError at once and then fetches the now published manifests.
            Assert.Equal(EScanResult.Success, l_Depot.DoScan());
            Assert.Null(l_Depot.LatestError);
            CdnDepot.WaitFor(l_Depot, EStatus.Installable);
        }

        [Fact]
        public void Launcher_FailedDownloadEndsInUpdateFailed()
        {
            CdnDepot.Reset(0);
            CdnDepot.Publish(0, new DepotManifest { BuildNumber = 4, BuildVersionText = "4" }, new Dictionary<string, string> { ["launcher-missing.txt"] = "never served" });
            // The manifest still lists the file, but deleting it from the build folder means the
            // download of it fails.
            File.Delete(Path.Combine(CdnDepot.Root, "depots", "0", "builds", "4", "launcher-missing.txt"));
            using DepotInstance l_Depot = new DepotInstance(0);

            CdnDepot.WaitFor(l_Depot, EStatus.UpdateAvailable);
            // DoUpdate reports Success when the update starts, and the failed download shows up
            // only later as UpdateFailed.
            Assert.Equal(EUpdateResult.Success, l_Depot.DoUpdate());
            CdnDepot.WaitFor(l_Depot, EStatus.UpdateFailed);

            Assert.Contains("launcher-missing.txt", l_Depot.LatestError);
            File.Delete(Path.Combine(Constants.LauncherInstallPath, "launcher-missing.txt"));
        }

        [Fact]
        public void InstallableGame_RefusesABadPathAndPlay()
        {
            using DepotInstance l_Depot = Installable(910006);
            // GetTempFileName creates a real file, so a "Game" folder beneath it cannot be made
            // and the install gets InvalidPath.
            string l_File = Path.GetTempFileName();

            // Before any install the depot refuses to play with NotUpdated.
            Assert.Equal(EPlayResult.NotUpdated, l_Depot.DoPlay());
            Assert.Equal(EInstallResult.InvalidPath, l_Depot.DoInstall(Path.Combine(l_File, "Game")));
            File.Delete(l_File);
        }
    }
}
