/*
 * Runs the launcher's self-update at startup and tells the caller whether to exit or restart.
 * UpdateLauncherRoutine opens the update window. CheckForUpdates then creates the depot in the
 * static m_Depot and polls it every 50 ms until it reports an available update, Ok, or an error.
 * If an update is available, UpdateLauncher starts it and copies progress into the window's bar;
 * m_Depot must already be set by CheckForUpdates. Every return path of the routine disposes and
 * clears m_Depot.
 */
using IxvaZo.Depot;
using System;
using System.Media;
using System.Threading.Tasks;
using System.Windows;

using ZaltaTor.Main;

namespace ZaltaTor.Services
{
    public static class LauncherUpdateService
    {
        private static DepotInstance? m_Depot;

        /// <returns> ValueTuple<bool p_ShouldPrematurelyExit, bool p_ShouldRestart> </returns>
        public static async Task<(bool, bool)> UpdateLauncherRoutine(App p_App)
        {
            var l_UpdateViewModel = p_App.StartUpdateWindow();

            var l_UpdateResult = await CheckForUpdates();

            // An error wins over an available update; the message and close button stay up for ten
            // seconds before the exit result is returned.
            if (l_UpdateResult.p_HasError)
            {
                l_UpdateViewModel.Title = $"Error: {l_UpdateResult.p_FailedReason}";
                l_UpdateViewModel.CloseButton.Visibility = Visibility.Visible;
                SystemSounds.Exclamation.Play();

                await Task.Delay(10_000);

                m_Depot?.Dispose();
                m_Depot = null;

                return (true, false);
            }
            else if (!l_UpdateResult.p_ShouldUpdateLauncher)
            {
                m_Depot?.Dispose();
                m_Depot = null;

                return (false, false);
            }

            // Reached only when the check found an update and no error.
            var (l_Success, l_Reason) = await UpdateLauncher(l_UpdateViewModel);

            if (!l_Success)
            {
                l_UpdateViewModel.Title = "Failed to update launcher, try again later.";
                l_UpdateViewModel.CloseButton.Visibility = Visibility.Visible;
                SystemSounds.Exclamation.Play();

                await Task.Delay(10_000);

                m_Depot?.Dispose();
                m_Depot = null;

                return (true, false);
            }

            m_Depot?.Dispose();
            m_Depot = null;

            l_UpdateViewModel.Title = "Launcher updated, restarting..";
            // The message stays shown for five seconds before the restart result is returned.
            await Task.Delay(5_000);

            return (false, true);
        }

        private static async Task<(bool p_ShouldUpdateLauncher, bool p_HasError, string p_FailedReason)> CheckForUpdates()
        {
            m_Depot = new DepotInstance(0);

            // Leaves only once the depot reports an available update, Ok, or a non-empty error;
            // there is no other exit.
            while (m_Depot.Status != DepotInstance.EStatus.UpdateAvailable && m_Depot.Status != DepotInstance.EStatus.Ok && string.IsNullOrEmpty(m_Depot.LatestError))
            {
                m_Depot.Update();
                await Task.Delay(50);
            }

            return (m_Depot.Status == DepotInstance.EStatus.UpdateAvailable, !string.IsNullOrEmpty(m_Depot.LatestError), m_Depot.LatestError);
        }

        private static async Task<(bool p_Success, string p_FailedReason)> UpdateLauncher(UpdateWindowViewModel p_UpdateViewModel)
        {
            // With no depot there is nothing to install, so this reports success.
            if (m_Depot == null)
                return (true, null);

            p_UpdateViewModel.Title                                 =  $"Updating Launcher...";
            p_UpdateViewModel.ProgressBar.Value                     =  0;
            p_UpdateViewModel.ProgressBar.Visibility                =  Visibility.Visible;
            p_UpdateViewModel.ProgressBar.TextBlock.Visibility      =  Visibility.Visible;

            // DoUpdate is started only from UpdateAvailable; from any other status the loop below
            // just polls until UpdateFailed, Ok or an error.
            if (m_Depot.Status == DepotInstance.EStatus.UpdateAvailable)
                m_Depot.DoUpdate();

            while(m_Depot.Status != DepotInstance.EStatus.UpdateFailed && m_Depot.Status != DepotInstance.EStatus.Ok && string.IsNullOrEmpty(m_Depot.LatestError))
            {
                m_Depot.Update();
                p_UpdateViewModel.ProgressBar.Value = m_Depot.Progress;
                p_UpdateViewModel.ProgressBar.TextBlock.Text = $"Downloading: ({ToMB(m_Depot.ProgressV, false)}/{ToMB(m_Depot.ProgressM, true)} MB)";
                await Task.Delay(50);
            }

            p_UpdateViewModel.ProgressBar.Visibility            =  Visibility.Collapsed;
            p_UpdateViewModel.ProgressBar.TextBlock.Visibility  =  Visibility.Collapsed;

            // Success means the depot ended Ok; the reason is whatever LatestError holds.
            return (m_Depot.Status == DepotInstance.EStatus.Ok, m_Depot.LatestError);
        }

        /// <summary>
        /// Converts bytes to MiB and truncates, rather than rounds, to two decimals: 1,300,000
        /// gives 1.2398, then 123, then "1.23". With p_ShouldRound, a total under 1 MiB shows as
        /// "1.00".
        /// </summary>
        private static string ToMB(long p_Value, bool p_ShouldRound)
        {
            var l_Result = p_Value / 1024f / 1024f;

            if (p_ShouldRound && l_Result < 1)
                l_Result = 1;

            return (((int)(l_Result * 100.0f)) / 100.0f).ToString("0.00");
        }
    }
}
