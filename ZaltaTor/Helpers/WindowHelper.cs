using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace ZaltaTor.Helpers
{
    /// <summary>
    /// Handlers shared by the windows' title bar buttons. Each acts on the window that holds the
    /// sender.
    /// </summary>
    public static class WindowHelper
    {
        public static void MinimizeButton_Click(object p_Sender, RoutedEventArgs p_E)
        {
            Window.GetWindow((DependencyObject)p_Sender).WindowState = WindowState.Minimized;
        }

        public static void CloseButton_Click(object p_Sender, RoutedEventArgs p_E)
        {
            Window.GetWindow((DependencyObject)p_Sender).Close();
        }

        public static void HideWindow_Click(object p_Sender, RoutedEventArgs p_E)
        {
            Window.GetWindow((DependencyObject)p_Sender).Hide();
        }

        public static void CloseAppButton_Click(object p_Sender, RoutedEventArgs p_E)
        {
            Application.Current.Shutdown();
        }

        public static void OnDrag(object p_Sender, MouseButtonEventArgs p_E)
        {
            Window.GetWindow((DependencyObject)p_Sender).DragMove();
        }

        /// <summary>
        /// The settings window is only hidden when closed, and would keep the application alive.
        /// </summary>
        public static void OnMainWindowClosed(object p_Sender, CancelEventArgs p_E)
        {
            Application.Current.Shutdown();
        }
    }
}
