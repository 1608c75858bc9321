/*
 * Holds the update window's bindable title, progress bar and close button state, with the progress
 * bar and close button starting hidden.
 */
using System.Windows;

using ZaltaTor.Helpers;

using System.Windows.Media;

namespace ZaltaTor.Main
{
    public class UpdateWindowViewModel : ObservableObject
    {
        private string m_Title = "Checking for updates...";

        public ProgressBarBinding ProgressBar { get; init; }
        public ButtonBinding CloseButton { get; init; }

        public string Title { get => m_Title; set => SetField(ref m_Title, value); }

        public UpdateWindowViewModel()
        {
            // The nested TextBlock initializer sets ForegroundBrush on the TextBlockBinding that
            // the property already creates, rather than replacing it.
            ProgressBar = new()
            {
                Visibility = Visibility.Collapsed,
                TextBlock = 
                { 
                    ForegroundBrush = new SolidColorBrush(Colors.White) 
                }
            };

            CloseButton = new()
            {
                Visibility = Visibility.Collapsed,
            };
        }
    }
}
