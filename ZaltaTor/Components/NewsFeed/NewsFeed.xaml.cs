using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTor.Components.NewsFeed
{
    public partial class NewsFeed : UserControl
    {
        public NewsFeed()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the clicked item's article in the default browser, as the main window's menu
        /// buttons do. The loading items have no link.
        /// </summary>
        private void NewsButtonClick(object p_Sender, RoutedEventArgs p_E)
        {
            string? link = ((p_Sender as Button)?.DataContext as NewsModel)?.Link;
            if (link == null)
            {
                return;
            }

            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
        }
    }
}
