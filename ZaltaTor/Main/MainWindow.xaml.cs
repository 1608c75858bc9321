using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using ZaltaTor.Helpers;

namespace ZaltaTor.Main
{
    /// <summary>
    /// The main window of the launcher.
    /// </summary>
    public partial class MainWindow : Window
    {
        // The data context of the main window.
        private MainWindowViewModel m_MainWindowDataContext;

        public MainWindow()
        {
            // InitializeComponent must run first, because it assigns the named MinimizeButton and
            // CloseButton fields used below.
            InitializeComponent();

            MinimizeButton.Click += WindowHelper.MinimizeButton_Click;
            CloseButton.Click += WindowHelper.CloseButton_Click;
            Closing += WindowHelper.OnMainWindowClosed;

            // With WindowStyle None there is no title bar, so dragging is wired to a left-button
            // press anywhere on the window.
            MouseLeftButtonDown += WindowHelper.OnDrag;
        }

        /// <summary>
        /// The main window loaded event.
        /// </summary>
        /// <param name="p_Sender">The sender object.</param>
        /// <param name="p_E">Routed event arguments.</param>
        private void MainWindow_OnLoaded(object p_Sender, RoutedEventArgs p_E)
        {
            // The DataContext must already be a MainWindowViewModel when Loaded fires; a null
            // context stops loading with an exception.
            m_MainWindowDataContext = (MainWindowViewModel)DataContext;
            if (m_MainWindowDataContext == null)
            {
                throw new NullReferenceException("The data context of the main window is null.");
            }
        }

        /// <summary>
        /// The event triggered when any of the menu buttons was clicked.
        /// </summary>
        /// <param name="p_Sender">The sender object.</param>
        /// <param name="p_E">Routed event arguments.</param>
        private void MenuButtonClick(object p_Sender, RoutedEventArgs p_E)
        {
            Button? clickedButton = p_Sender as Button;
            if (clickedButton == null)
            {
                return;
            }

            // Each menu button holds its link in its DataContext, and the string form is passed to
            // the shell.
            string? buttonLink = clickedButton.DataContext.ToString();
            if (buttonLink == null)
            {
                return;
            }

            // A link only opens in its default handler with UseShellExecute set, which is false by
            // default in .NET 6.
            Process.Start(new ProcessStartInfo(buttonLink) { UseShellExecute = true });
        }

        /// <summary>
        /// The event triggered when the main window state is changed.
        /// </summary>
        /// <param name="p_Sender">The sender object.</param>
        /// <param name="p_E">Event arguments.</param>
        private void MainWindow_OnStateChanged(object p_Sender, EventArgs p_E)
        {
            // Maximizing is undone at once, so the window keeps its normal size.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
        }
    }
}
