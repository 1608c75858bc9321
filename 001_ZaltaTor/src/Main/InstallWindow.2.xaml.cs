using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZaltaTor.Main
{
    /// <summary>
    /// Logique d'interaction pour InstallWindow.xaml
    /// </summary>
    public partial class InstallWindow : Window
    {
        public InstallWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Pressing the left button anywhere on the window starts dragging it.
        /// </summary>
        private void Window_MouseDown(object p_Sender, MouseButtonEventArgs p_E)
        {
	        if (p_E.LeftButton == MouseButtonState.Pressed)
		        DragMove();
        }
    }
}
