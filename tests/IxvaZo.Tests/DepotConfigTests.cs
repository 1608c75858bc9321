/*
 * Checks that every field a DepotConfig saves comes back in a new DepotConfig built with the same
 * depot ID.
 */
using IxvaZo.Depot;

namespace IxvaZo.Tests
{
    public class DepotConfigTests
    {
        [Fact]
        public void Save_IsLoadedByANewInstanceOfTheSameDepot()
        {
            // A fixed ID, so both instances use the same saved file path.
            const uint l_DepotID = 900001;
            DepotConfig l_Config = new DepotConfig(l_DepotID)
            {
                InstallFolder = "/games/one",
                InstalledBuild = 7,
                UpdateComplete = true,
                SelectedStartOption = "EU",
                RuntimeInstalled = true,
            };
            l_Config.Save();

            try
            {
                DepotConfig l_Loaded = new DepotConfig(l_DepotID);

                Assert.Equal("/games/one", l_Loaded.InstallFolder);
                Assert.Equal(7u, l_Loaded.InstalledBuild);
                Assert.True(l_Loaded.UpdateComplete);
                Assert.Equal("EU", l_Loaded.SelectedStartOption);
                Assert.True(l_Loaded.RuntimeInstalled);
            }
            finally
            {
                // Deleting in finally removes the file even when an assertion fails.
                File.Delete(l_Config.GetFullPath());
            }
        }
    }
}
