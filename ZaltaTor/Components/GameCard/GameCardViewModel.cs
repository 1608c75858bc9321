/*
 * Drives one game card in a WPF window. It turns depot status changes, reported through
 * GameCardService, into action-button images and commands, progress-bar text and values, and the
 * enabled state of the card's menu entries. The constructor builds every binding in InitDesign,
 * subscribes OnDepotRefreshCallback and then starts the service's refresh timer, so the callback
 * is the main source of UI updates. The action and menu handlers call the depot's operations
 * (install window, DoUpdate, DoPlay, DoScan, DoUninstall) and show a MessageWindow when a result
 * is refused; after a successful call, the next status change re-enables the buttons. The
 * download-speed fields and the starting-game window are state shared between the callback and
 * these handlers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZaltaTor.Components.SettingsWindow;
using ZaltaTor.Components.UnderlyingSettingsWindow;
using ZaltaTor.Helpers;
using ZaltaTor.Main;
using ZaltaTor.Services;
using IxvaZo.BuildManifest;
using IxvaZo.Depot;
using IxvaZo.Misc;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using FolderBrowserEx;

namespace ZaltaTor.Components.GameCard
{
    /// <summary>
    /// View model bound by the card's view and also used as DataContext of the underlying menu
    /// window, so the Menu_* bindings resolve against this same instance.
    /// </summary>
    public class GameCardViewModel : ObservableObject
    {
        /// <summary>
        /// Payload of the two add-element events; InitServerSelector fills only Text and
        /// IsSelected, leaving the brush and binding-path properties at their defaults.
        /// </summary>
        public class UiElementArgGameCard : EventArgs
        {
	        public string Text { get; set; } = "";
	        public bool IsSelected { get; set; } = false;
	        public SolidColorBrush ForegroundBrush { get; set; } = new();
	        public string NameBindingPath { get; set; } = "";
	        public string ForegroundBrushBindingPath { get; set; } = "";
        }

        /// <summary>
        /// Each member name is concatenated into an image file name by SetPlayButtonImageSource, so
        /// renaming a member changes the resource path and every member needs three matching PNGs.
        /// </summary>
        public enum EActionButtonType : int
        {
            Play_Now,
            Install,
            Update,
            Scanning,
            Loading,
            Updating,
            Retry
        }

        /// <summary>
        /// The callback swaps this button's Command.OnExecute by status, so the same button
        /// installs, updates, plays or retries.
        /// </summary>
        public ButtonBinding ActionButton { get; set; }
        public ProgressBarBinding ProgressBar { get; set; }

        public ButtonBinding MenuButton { get; set; }
        public ButtonBinding Menu_RepairButton { get; set; }
        public ButtonBinding Menu_SettingsButton { get; set; }
        public ButtonBinding Menu_UninstallButton { get; set; }
        public ButtonBinding Menu_BrowseLocalFileButton { get; set; }

        /// <summary>
        /// Setters go through SetField so the view picks up new images when
        /// SetPlayButtonImageSource replaces all three.
        /// </summary>
        private Uri m_ActionButtonDefaultImageSource;
        public Uri ActionButtonDefaultImageSource 
        {
            get => m_ActionButtonDefaultImageSource;
            set => SetField(ref m_ActionButtonDefaultImageSource, value);
        }
        private Uri m_ActionButtonHoveredImageSource;
        public Uri ActionButtonHoveredImageSource
        {
            get => m_ActionButtonHoveredImageSource;
            set => SetField(ref m_ActionButtonHoveredImageSource, value);
        }
        private Uri m_ActionButtonDisabledImageSource;
        public Uri ActionButtonDisabledImageSource
        {
            get => m_ActionButtonDisabledImageSource;
            set => SetField(ref m_ActionButtonDisabledImageSource, value);
        }
        public GameCardService GameCardService { get; set; }
        /// <summary>
        /// Set once, the first time the status passes FetchingDepotManifest, so start options are
        /// added to the selector only once; nothing here resets it.
        /// </summary>
        private bool m_StartOptionsInitialized;

        /// <summary>
        /// Created on first use by Action_Menu_Settings and kept, with the shared
        /// m_SettingsWindowViewModel, for later openings.
        /// </summary>
        private SettingsWindow.SettingsWindow m_SettingsWindow;
        private SettingsWindowViewModel m_SettingsWindowViewModel;

        private UnderlyingSettingsWindow.UnderlyingSettingsWindow m_UnderlyingSettingsWindow;
        /// <summary>
        /// Download-speed sampling state: the callback resets these when the status enters a fetch,
        /// scan or update, and samples them at most once a second while Updating.
        /// </summary>
        private long m_DownloadLastTime;
        private long m_DownloadLastValue;
        private long m_DownloadSpeed;
        private string m_DownloadSpeedText = "0";

	    /// <summary>
	    /// Non-null only between a successful DoPlay and the first status change that is not one of
	    /// the Play* statuses, when the callback closes it.
	    /// </summary>
	    private MessageWindow m_StartingGameWindow;

        /// <summary>
        /// Event that happen when a GameCard UiElement is request to be added
        /// </summary>
        public event EventHandler<UiElementArgGameCard> e_AddUiServerElementRequested;

        /// <summary>
        /// Event that happen when a GameCard UiElement (Server Selector) is request to be added
        /// </summary>
        public event EventHandler<UiElementArgGameCard> e_AddUiServerSelectorElementRequested;

	    private readonly SettingsService m_SettingsService;

        /// <summary>
        /// InitDesign must run before the subscription, because the callback writes to ProgressBar
        /// and the buttons it creates; the timer starts last so that its first status report
        /// already has a handler.
        /// </summary>
        public GameCardViewModel(GameCardService p_GameCardService, SettingsService p_SettingsService)
        {
            GameCardService = p_GameCardService;
            m_SettingsService = p_SettingsService;
            m_SettingsWindowViewModel = new SettingsWindowViewModel(m_SettingsService);

            InitDesign();

            GameCardService.OnDepotStateChanged += OnDepotRefreshCallback;
            GameCardService.StartDepotRefreshTimer();
        }

        /// <summary>
        /// Passes null to GameCardService and neither subscribes nor starts the timer, so this
        /// instance never receives status callbacks.
        /// </summary>
        [Obsolete("Use only for design mode")]
        public GameCardViewModel()
        {
            GameCardService = new GameCardService(null);
            m_SettingsService = new SettingsService();
            m_SettingsWindowViewModel = new SettingsWindowViewModel(m_SettingsService);

            InitDesign();

            ProgressBar.TextBlock.Text = "TEST";
        }

        /// <summary>
        /// Menu entries start disabled and only MenuButton is enabled; the callback enables the
        /// others once the depot reports an install path.
        /// </summary>
        private void InitDesign()
        {
            ActionButton = new ButtonBinding()
            {
                BackgroundBrush = new SolidColorBrush(Color.FromRgb(80, 152, 127)),
                ForegroundBrush = new SolidColorBrush(Colors.White)
            };
            ProgressBar = new ProgressBarBinding()
            {
                Visibility = Visibility.Collapsed,
                TextBlock =
                {
                    ForegroundBrush = new SolidColorBrush(Colors.White),
                    Text = "Version " + GameCardService.GetVersionText()
                }
            };
            // The callback restores the text from this backup at the start of every call, so it is
            // the resting text shown when no status message replaces it.
            ProgressBar.TextBackup = ProgressBar.TextBlock.Text;
            MenuButton = new ButtonBinding()
            {
                IsEnabled = true,
                Command =
                {
                    OnExecute = Action_MenuButton
                }
            };
            Menu_SettingsButton = new ButtonBinding()
            {
                IsEnabled = false,
                Command =
                {
                    OnExecute = Action_Menu_Settings
                }
            };
            Menu_RepairButton = new ButtonBinding()
            {
                IsEnabled = false,
                Command =
                {
                    OnExecute = Action_Menu_Repair
                }
            };
            Menu_BrowseLocalFileButton = new ButtonBinding()
            {
                IsEnabled = false,
                Command =
                {
                    OnExecute = Action_Menu_BrowseLocalFile
                }
            };
            Menu_UninstallButton = new ButtonBinding()
            {
                IsEnabled = false,
                Command =
                {
                    OnExecute = Action_Menu_Uninstall
                }
            };
            // Loading is the image shown until the first status change picks another.
            SetPlayButtonImageSource(EActionButtonType.Loading);
        }

        /// <summary>
        /// Has two parts: the block under the status comparison runs only when the status actually
        /// changes, while the progress switch at the end runs on every call, including repeated
        /// reports of the same status.
        /// </summary>
        private void OnDepotRefreshCallback(DepotInstance.EStatus p_Status, DepotInstance.EStatus p_OldStatus)
        {
	        // Restoring the backup first keeps a message from a previous status from lingering;
	        // the later switches overwrite it for fetch, scan and update statuses.
	        ProgressBar.TextBlock.Text = ProgressBar.TextBackup;

	        if (p_Status != p_OldStatus)
	        {
		        // Relies on the declaration order of EStatus: any status after
		        // FetchingDepotManifest counts as manifest fetched, so the build version text and
		        // start options are read then. Dispatcher.Invoke runs InitServerSelector
		        // synchronously on the application's dispatcher thread.
		        if (p_Status > DepotInstance.EStatus.FetchingDepotManifest && !m_StartOptionsInitialized)
		        {
			        m_StartOptionsInitialized = true;

			        ProgressBar.TextBackup = GameCardService.DepotInstance.BuildVersionText;

			        Application.Current.Dispatcher.Invoke(InitServerSelector);
		        }

		        // Browse and Settings need only a known install path; Repair and Uninstall also
		        // need the status to be Updatable or Playable.
		        Menu_BrowseLocalFileButton.IsEnabled = !string.IsNullOrEmpty(GameCardService.DepotInstance.InstallPath);
		        Menu_SettingsButton.IsEnabled = !string.IsNullOrEmpty(GameCardService.DepotInstance.InstallPath);
		        Menu_RepairButton.IsEnabled = Menu_BrowseLocalFileButton.IsEnabled && 
		                                      (p_Status == DepotInstance.EStatus.Updatable
		                                       || p_Status == DepotInstance.EStatus.Playable);
		        Menu_UninstallButton.IsEnabled = Menu_RepairButton.IsEnabled;

		        // Controls progress-bar visibility and the action button; entering a busy status
		        // also resets speed sampling, so with m_DownloadLastValue at 0 the first sample
		        // counts all bytes done so far.
		        switch (p_Status)
		        {
			        case DepotInstance.EStatus.FetchingCdnInfo:
			        case DepotInstance.EStatus.FetchingDepotManifest:
			        case DepotInstance.EStatus.FetchingBuildManifest:
			        case DepotInstance.EStatus.Scanning:
			        case DepotInstance.EStatus.Updating:
			        {
				        ProgressBar.Visibility = Visibility.Visible;
				        ActionButton.IsEnabled = false;

				        m_DownloadLastTime = Time.UnixTimeNowMS();
				        m_DownloadLastValue = 0;
				        m_DownloadSpeed = 0;
				        m_DownloadSpeedText = "0";
				        break;
			        }
			        case DepotInstance.EStatus.Error:
			        {
				        ActionButton.IsEnabled = true;
				        break;
			        }
			        case DepotInstance.EStatus.Installable:
			        case DepotInstance.EStatus.Updatable:
			        case DepotInstance.EStatus.Playable:
			        {
				        ProgressBar.Visibility = Visibility.Hidden;
				        ActionButton.IsEnabled = true;
				        break;
			        }
			        // Any status not listed above, such as NotInitialized or the Play* statuses,
			        // hides the bar and disables the action button.
			        default:
			        {
				        ProgressBar.Visibility = Visibility.Hidden;
				        ActionButton.IsEnabled = false;
				        break;
			        }
		        }

		        // Scanning and Updating change only the image and keep the previous OnExecute,
		        // which is harmless while the first switch keeps the button disabled. Error points
		        // the button at Action_Menu_Repair, so Retry starts a scan.
		        switch (p_Status)
		        {
			        case DepotInstance.EStatus.NotInitialized:
			        case DepotInstance.EStatus.FetchingCdnInfo:
			        case DepotInstance.EStatus.FetchingDepotManifest:
			        case DepotInstance.EStatus.FetchingBuildManifest:
			        {
				        SetPlayButtonImageSource(EActionButtonType.Loading);

				        break;
			        }
			        case DepotInstance.EStatus.Installable:
			        {
				        SetPlayButtonImageSource(EActionButtonType.Install);
				        ActionButton.Command.OnExecute = Action_Install;
				        break;
			        }
			        case DepotInstance.EStatus.Updatable:
			        {
				        SetPlayButtonImageSource(EActionButtonType.Update);
				        ActionButton.Command.OnExecute = Action_Update;
				        break;
			        }
			        case DepotInstance.EStatus.Playable:
			        {
				        SetPlayButtonImageSource(EActionButtonType.Play_Now);
				        ActionButton.Command.OnExecute = Action_Play;
				        break;
			        }
			        case DepotInstance.EStatus.Scanning:
			        {
				        SetPlayButtonImageSource(EActionButtonType.Scanning);
				        break;
			        }
			        case DepotInstance.EStatus.Updating:
			        {
				        SetPlayButtonImageSource(EActionButtonType.Updating);
				        break;
			        }
			        case DepotInstance.EStatus.Error:
			        {
				        SetPlayButtonImageSource(EActionButtonType.Retry);
				        ActionButton.Command.OnExecute = Action_Menu_Repair;
				        break;
			        }
		        }

		        switch (p_Status)
		        {
			        case DepotInstance.EStatus.FetchingCdnInfo:
			        case DepotInstance.EStatus.FetchingDepotManifest:
			        case DepotInstance.EStatus.FetchingBuildManifest:
			        {
				        // Only the three fetch statuses reach this expression, so its discard arm
				        // cannot be taken from the enclosing cases.
				        ProgressBar.TextBlock.Text = p_Status switch
				        {
					        DepotInstance.EStatus.FetchingCdnInfo => "Fetching CDN configuration...",
					        DepotInstance.EStatus.FetchingDepotManifest => "Fetching depot manifest...",
					        DepotInstance.EStatus.FetchingBuildManifest => "Fetching build manifest...",
					        _ => throw new ArgumentOutOfRangeException(nameof(p_Status), p_Status, null)
				        };
				        break;
			        }
			        case DepotInstance.EStatus.Error:
			        {
				        // ShowDialog blocks this callback until the user dismisses the error, and
				        // the depot's LatestError is appended to the message.
				        MessageWindow message = new(Application.Current.MainWindow, "Error while updating the game. Please check your internet connection.\n" + GameCardService.DepotInstance.LatestError, null, true, true);
				        message.ShowDialog();
				        break;
			        }
		        }

		        // The menu stays usable only while an install exists; any other status closes open
		        // settings windows and disables the menu button.
		        switch (p_Status)
		        {
			        case DepotInstance.EStatus.Scanning:
			        case DepotInstance.EStatus.Updating:
			        case DepotInstance.EStatus.Updatable:
			        case DepotInstance.EStatus.Playable:
				        MenuButton.IsEnabled = true;
				        break;
			        default:
				        m_SettingsWindow?.Close();
				        m_UnderlyingSettingsWindow?.Close();
				        MenuButton.IsEnabled = false;
				        break;
		        }

		        // While the game is launching, the Play* statuses update the starting window's
		        // text; the first other status closes it, removes the blur set by Action_Play and
		        // shows any pending play error once, since TryPopPlayError takes it.
		        if (m_StartingGameWindow != null)
		        {
			        switch (p_Status)
			        {
				        case DepotInstance.EStatus.PlaySetup:
				        {
					        m_StartingGameWindow.Message.Text = "Initializing...";
					        break;
				        }
				        case DepotInstance.EStatus.PlayRuntimeInstall:
				        {
					        m_StartingGameWindow.Message.Text = "Installing runtime...";
					        break;
				        }
				        case DepotInstance.EStatus.PlayFilesCreation:
				        {
					        m_StartingGameWindow.Message.Text = "Creating files...";
					        break;
				        }
				        case DepotInstance.EStatus.PlayRunGame:
				        {
					        m_StartingGameWindow.Message.Text = "Game is starting...";
					        break;
				        }
				        default:
				        {
					        m_StartingGameWindow.Close();
					        m_StartingGameWindow = null;
					        Application.Current.MainWindow.Effect = null;

					        if (GameCardService.DepotInstance.TryPopPlayError(out var errorToShow))
					        {
						        MessageWindow error = new(Application.Current.MainWindow, errorToShow, null, true, true);
						        error.ShowDialog();
					        }
					        break;
				        }
			        }
		        }
	        }

	        //Update progression
	        switch (p_Status)
	        {
		        // Runs on every callback, so progress and text keep moving even when the status
		        // stays the same.
		        case DepotInstance.EStatus.FetchingCdnInfo:
		        case DepotInstance.EStatus.FetchingDepotManifest:
		        case DepotInstance.EStatus.FetchingBuildManifest:
		        {
			        ProgressBar.Value = GameCardService.DepotInstance.Progress;
			        break;
		        }
		        case DepotInstance.EStatus.Scanning:
		        {
			        ProgressBar.Value = GameCardService.DepotInstance.Progress;
			        ProgressBar.TextBlock.Text = $"Scanning: {GameCardService.DepotInstance.ProgressV}/{GameCardService.DepotInstance.ProgressM}";
			        break;
		        }
		        case DepotInstance.EStatus.Updating:
		        {
			        // Both numbers use ProgressM as the format reference, so they share one style:
			        // whole megabytes when the total exceeds 10 MiB, two decimals otherwise.
			        string progressV = ToMB(GameCardService.DepotInstance.ProgressV ,GameCardService.DepotInstance.ProgressM, false);
			        string progressM = ToMB(GameCardService.DepotInstance.ProgressM ,GameCardService.DepotInstance.ProgressM, false);

			        long timeNow = Time.UnixTimeNowMS();
			        long timePast = timeNow - m_DownloadLastTime;
			        // Samples at most once per second. valueVariation is the bytes done since the
			        // last sample, averaged with the previous figure: a previous 4,194,304 and a
			        // variation of 6,291,456 give 5,242,880, shown as "5.00".
			        if (timePast >= 1000)
			        {
				        long valueVariation = GameCardService.DepotInstance.ProgressV - m_DownloadLastValue;
				        m_DownloadLastValue = GameCardService.DepotInstance.ProgressV;
				        
				        m_DownloadSpeed = (m_DownloadSpeed + valueVariation) / 2;
				        m_DownloadSpeedText = ToMB(m_DownloadSpeed, m_DownloadSpeed, false);

				        m_DownloadLastTime = timeNow;
			        }

			        ProgressBar.Value = GameCardService.DepotInstance.Progress;
			        ProgressBar.TextBlock.Text = $"{progressV}/{progressM} MB ({m_DownloadSpeedText} MB/s)";
			        break;
		        }
	        }
        }

        /// <summary>
        /// Runs only while Installable. The button is disabled until the install window closes, and
        /// the main window stays blurred while the modal dialog is open.
        /// </summary>
        private void Action_Install()
        {
	        if (GameCardService.DepotInstance.Status != DepotInstance.EStatus.Installable)
		        return;

	        ActionButton.IsEnabled = false;
	        
	        Application.Current.MainWindow.Effect = new BlurEffect
	        {
		        Radius = 10
	        };
	        
	        // The install window is given the ProgramFilesX86 folder and the manifest's default
	        // folder name as its starting location.
	        string gameFolderName = GameCardService.DepotInstance.DepotManifest.DefaultFolder;
	        string programFilesFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
	        InstallWindowViewModel installWindowViewModel = new(GameCardService.DepotInstance, programFilesFolderPath, gameFolderName);
	        InstallWindow window = new()
	        {
		        DataContext = installWindowViewModel,
		        Owner = Application.Current.MainWindow,
	        };
	        window.Closed += (_, _) =>
	        {
		        ActionButton.IsEnabled = true;
	        };
	        window.ShowDialog();
	        
	        Application.Current.MainWindow.Effect = null;
        }

        /// <summary>
        /// Bound to the action button only while the status is Updatable, and checked again here
        /// because the status can change between binding and click.
        /// </summary>
        private void Action_Update()
        {
	        if (GameCardService.DepotInstance.Status != DepotInstance.EStatus.Updatable)
		        return;
	        
	        // The next status callback enables the button again. A refused update leaves the
	        // status as it was, so the failure message enables it here.
	        ActionButton.IsEnabled = false;

	        // An empty message means the update was accepted; any result other than the three
	        // listed is treated as success.
	        string messageToShow = string.Empty;
	        switch (GameCardService.DepotInstance.DoUpdate())
	        {
		        case DepotInstance.EUpdateResult.GameIsRunning:
			        messageToShow = "The game is running, please close it before updating!";
			        break;

		        case DepotInstance.EUpdateResult.NotEnoughFreeSpaceOnDisk:
			        messageToShow = "Not enough free space on disk to update the game!";
			        break;

		        case DepotInstance.EUpdateResult.Error:
			        messageToShow = "Something wrong happened!";
			        break;
	        }

	        if (!string.IsNullOrEmpty(messageToShow))
	        {
		        ActionButton.IsEnabled = true;
		        MessageWindow message = new(Application.Current.MainWindow, messageToShow, null, true, true);
		        message.ShowDialog();
	        }
        }

        /// <summary>
        /// On success the blur stays on and a non-modal starting window is shown with Show, so that
        /// the callback can update its text and later close it and clear the blur.
        /// </summary>
        private void Action_Play()
        {
	        if (GameCardService.DepotInstance.Status != DepotInstance.EStatus.Playable)
		        return;
	        
	        Application.Current.MainWindow.Effect = new BlurEffect
	        {
		        Radius = 10
	        };

	        // An empty message means DoPlay accepted the launch; only Error and NotUpdated produce
	        // a message.
	        string messageToShow = string.Empty;
	        switch (GameCardService.DepotInstance.DoPlay())
	        {
		        case DepotInstance.EPlayResult.Error:
		        {
			        messageToShow = "Something wrong happened!";
			        break;
		        }
		        case DepotInstance.EPlayResult.NotUpdated:
		        {
			        messageToShow = "The game is not updated!";
			        break;
		        }
	        }

	        // On failure the blur is removed here, since no starting window exists for the
	        // callback to close.
	        if (!string.IsNullOrEmpty(messageToShow))
	        {
		        MessageWindow message = new(Application.Current.MainWindow, messageToShow, null, true, true);
		        message.ShowDialog();
		        Application.Current.MainWindow.Effect = null;
	        }
	        else
	        {
		        m_StartingGameWindow = new MessageWindow(Application.Current.MainWindow, "Game is starting...", "Please wait!", false, false)
		        {
			        ShowInTaskbar = false
		        };
		        m_StartingGameWindow.Show();
	        }
        }

        /// <summary>
        /// Returns early if the menu window is already active, so a second click does not open
        /// another one.
        /// </summary>
        private void Action_MenuButton()
        {
	        if (m_UnderlyingSettingsWindow != null && m_UnderlyingSettingsWindow.IsActive)
		        return;
	        
            // Only these statuses change the menu entries. Any other status hides Settings and
            // keeps the others' previous state.
            switch (GameCardService.DepotInstance.Status)
            {
                case DepotInstance.EStatus.Scanning:
                case DepotInstance.EStatus.Updating:
	                Menu_SettingsButton.Visibility = Visibility.Visible;
	                Menu_SettingsButton.IsEnabled = true;
	                Menu_RepairButton.Visibility = Visibility.Visible;
	                Menu_RepairButton.IsEnabled = false;
	                Menu_BrowseLocalFileButton.Visibility = Visibility.Visible;
	                Menu_BrowseLocalFileButton.IsEnabled = true;
	                Menu_UninstallButton.Visibility = Visibility.Visible;
	                Menu_UninstallButton.IsEnabled = false;
                    break;
                case DepotInstance.EStatus.Updatable:
                case DepotInstance.EStatus.Playable:
	                Menu_SettingsButton.Visibility = Visibility.Visible;
	                Menu_SettingsButton.IsEnabled = true;
	                Menu_RepairButton.Visibility = Visibility.Visible;
	                Menu_RepairButton.IsEnabled = true;
	                Menu_BrowseLocalFileButton.Visibility = Visibility.Visible;
	                Menu_BrowseLocalFileButton.IsEnabled = true;
	                Menu_UninstallButton.Visibility = Visibility.Visible;
	                Menu_UninstallButton.IsEnabled = true;
                    break;
                default:
                    Menu_SettingsButton.Visibility = Visibility.Collapsed;
                    break;
            }

            // The menu window uses this view model as DataContext and is modal, so the blur stays
            // until it closes; each Action_Menu_* handler closes it first.
            Application.Current.MainWindow.Effect = new BlurEffect
	        {
		        Radius = 10
	        };
	        
	        m_UnderlyingSettingsWindow = new UnderlyingSettingsWindow.UnderlyingSettingsWindow
	        {
		        DataContext = this,
		        Owner = Application.Current.MainWindow,
		        ShowInTaskbar = false
	        };
	        m_UnderlyingSettingsWindow.ShowDialog();

	        Application.Current.MainWindow.Effect = null;
        }

	    /// <summary>
	    /// Returns if the settings window is already active; otherwise it closes the menu window
	    /// and shows settings as a modal dialog.
	    /// </summary>
	    private void Action_Menu_Settings()
        {
	        if (m_SettingsWindow != null && m_SettingsWindow.IsActive)
		        return;
	        
	        m_UnderlyingSettingsWindow?.Close();

	        if (m_SettingsWindow != null)
	        {
		        if (m_SettingsWindow.Activate() == false)
		        {
			        Debugger.Break();
		        }
		        m_SettingsWindow.ShowDialog();
	        }
	        else
	        {
		        m_SettingsWindow = new SettingsWindow.SettingsWindow
		        {
			        DataContext = m_SettingsWindowViewModel,
			        Owner = Application.Current.MainWindow,
			        ShowInTaskbar = false
		        };
		        m_SettingsWindow.ShowDialog();
	        }
        }

        /// <summary>
        /// Also the Retry command set for the Error status, so it must work both from the menu and
        /// from the action button.
        /// </summary>
        private void Action_Menu_Repair()
        {
	        m_UnderlyingSettingsWindow?.Close();

	        // The button stays disabled until the scan's status changes reach the callback. A
	        // refused scan changes no status, so the failure message enables it again.
	        ActionButton.IsEnabled = false;

	        string messageToShow = string.Empty;
	        // An empty message after this switch means the scan was accepted; its progress arrives
	        // through the Scanning status in the callback.
	        switch (GameCardService.DepotInstance.DoScan())
	        {
		        case DepotInstance.EScanResult.GameIsRunning:
			        messageToShow = "The game is running, please close it before scanning!";
			        break;

		        case DepotInstance.EScanResult.Error:
			        messageToShow = "Something wrong happened!";
			        break;
	        }

	        if (!string.IsNullOrEmpty(messageToShow))
	        {
		        ActionButton.IsEnabled = true;
		        MessageWindow message = new(Application.Current.MainWindow, messageToShow, null, true, true);
		        message.ShowDialog();
	        }
        }

        /// <summary>
        /// The install path is wrapped in quotes so that a path containing spaces reaches
        /// explorer.exe as one argument.
        /// </summary>
        private void Action_Menu_BrowseLocalFile()
        {
	        m_UnderlyingSettingsWindow?.Close();
	        
	        if (Directory.Exists(GameCardService.DepotInstance.InstallPath))
	        {
		        Process.Start(new ProcessStartInfo
		        {
			        Arguments = "\"" + GameCardService.DepotInstance.InstallPath + "\"",
			        FileName = "explorer.exe"
		        });
	        }
	        else
	        {
		        // Shown when the install path is not an existing directory, including when it is
		        // empty.
		        MessageWindow message = new(Application.Current.MainWindow, $"The folder {GameCardService.DepotInstance.InstallPath} doesn't exists!", "Error!", true, true);
		        message.ShowDialog();
	        }
        }

        /// <summary>
        /// Uninstalls only after confirmation: the ConfirmationWindow calls
        /// Action_Menu_Uninstall_Confirmation when the user agrees.
        /// </summary>
        private void Action_Menu_Uninstall()
        {
	        m_UnderlyingSettingsWindow?.Close();
	        
	        ConfirmationWindow w = new(Application.Current.MainWindow, Action_Menu_Uninstall_Confirmation, "Uninstall the game?", 
		        "I agree to uninstall the game and delete all the related files.", true, false) {ShowInTaskbar = false};
	        w.ShowDialog();
        }

        /// <summary>
        /// The sender is an element inside the confirmation window; GetWindow finds that window so
        /// it closes before the uninstall runs. The status changes that follow reach the card
        /// through the callback.
        /// </summary>
        public void Action_Menu_Uninstall_Confirmation(object p_Sender, RoutedEventArgs p_E)
        {
	        Window.GetWindow((DependencyObject)p_Sender)?.Close();

	        string messageToShow = string.Empty;
	        switch (GameCardService.DepotInstance.DoUninstall())
	        {
		        case DepotInstance.EUninstallResult.GameIsRunning:
			        messageToShow = "The game is running, please close it before uninstalling!";
			        break;

		        case DepotInstance.EUninstallResult.Error:
			        messageToShow = "Something wrong happened!";
			        break;
	        }

	        if (!string.IsNullOrEmpty(messageToShow))
	        {
		        MessageWindow message = new(Application.Current.MainWindow, messageToShow, null, true, true);
		        message.ShowDialog();
	        }
        }

        /// <summary>
        /// Hands this view model to the service's server-status fetch once the view has loaded.
        /// </summary>
        public void OnLoaded()
        {
	        GameCardService.FetchServersStatus(this);
        }

        /// <summary>
        /// Builds pack URIs from the enum name: Play_Now gives Buttons/Play_Now.png,
        /// Play_Now_Hovered.png and Play_Now_Disabled.png.
        /// </summary>
        public void SetPlayButtonImageSource(EActionButtonType p_ActionButtonType)
        {
	        ActionButtonDefaultImageSource = new Uri("pack://application:,,,/Resources/Images/Buttons/" + p_ActionButtonType + ".png");
	        ActionButtonHoveredImageSource = new Uri("pack://application:,,,/Resources/Images/Buttons/" + p_ActionButtonType + "_Hovered.png");
	        ActionButtonDisabledImageSource = new Uri("pack://application:,,,/Resources/Images/Buttons/" + p_ActionButtonType + "_Disabled.png");
        }

        /// <summary>
        /// Raises the event only when there are subscribers; with none, the request is dropped.
        /// </summary>
        public void OnAddUiServerElementRequested(UiElementArgGameCard p_E)
        {
	        //Event
	        e_AddUiServerElementRequested?.Invoke(this, p_E);
        }

        public void OnAddUiServerSelectorElementRequested(UiElementArgGameCard p_E)
        {
	        //Event
	        e_AddUiServerSelectorElementRequested?.Invoke(this, p_E);
        }

        /// <summary>
        /// Raises one selector event per start option, in list order; IsSelected is true where the
        /// option equals SelectedStartOption, so duplicate options produce duplicate entries.
        /// </summary>
        private void InitServerSelector()
        {
	        foreach (string option in GameCardService.DepotInstance.StartOptions)
	        {
		        bool isSelected = GameCardService.DepotInstance.SelectedStartOption == option;
		        UiElementArgGameCard e = new UiElementArgGameCard()
		        {
			        Text = option,
			        IsSelected = isSelected
		        };
		        OnAddUiServerSelectorElementRequested(e);
	        }
        }

        /// <summary>
        /// Converts bytes to MiB and truncates, not rounds, to two decimals: 1,299,000 bytes is
        /// 1.2388, which becomes 1.23. With p_ShouldRound, values under 1 MiB are raised to 1;
        /// every call here passes false.
        /// </summary>
        private static string ToMB(long p_Value, long p_MaxValue, bool p_ShouldRound)
        {
	        float valueMB = p_Value / 1024f / 1024f;
	        valueMB = valueMB < 1 && p_ShouldRound ? 1 : valueMB;
	        valueMB = (int)(valueMB * 100) / 100f;

	        // Above 10 MiB (10,485,760 bytes) the "0" format shows whole numbers, so 15.73 prints
	        // as "16"; at or below it, two decimals, such as "1.50". Both formats use the current
	        // culture's decimal separator.
	        return p_MaxValue > 10 * 1024 * 1024 ? valueMB.ToString("0") : valueMB.ToString("0.00");
        }
    }
}
