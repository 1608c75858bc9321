/*
 * Shows a confirmation dialog whose Proceed button ignores mouse clicks until the user ticks its
 * checkbox. The caller supplies the proceed handler and optional title and checkbox text. It also
 * chooses whether an exclamation sound plays on load and whether the window can be dragged, using
 * shared WindowHelper handlers.
 */
using ZaltaTor.Helpers;
using System.Media;
using System.Windows;
using System.Windows.Media;

namespace ZaltaTor.Main
{
    /// <summary>
    /// Interaction logic for ConfirmationWindow.xaml
    /// </summary>
    public partial class ConfirmationWindow : Window
    {
        private readonly bool m_PlaySound;

        /// <summary>
        /// Owner is set before InitializeComponent so CenterOwner can place the window over the
        /// caller's window; null title or checkbox text keeps what the XAML defines.
        /// </summary>
        public ConfirmationWindow(Window p_WindowOwner, RoutedEventHandler p_ProceedDelegate, string? p_TitleOverride, string? p_CheckBoxText, bool p_PlaySound = true, bool p_AllowWindowDrag = false)
        {
            Owner = p_WindowOwner;
            m_PlaySound = p_PlaySound;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            InitializeComponent();

            ProceedButton.Click += p_ProceedDelegate;
            CloseButton.Click += WindowHelper.CloseButton_Click;
            // Starts blocked for mouse input; CheckBox_OnClick is the only code that unblocks it.
            ProceedButton.IsHitTestVisible = false;

            if (p_AllowWindowDrag)
            {
                this.MouseLeftButtonDown += WindowHelper.OnDrag;
            }

            if (p_TitleOverride != null)
            {
                Title.Text = p_TitleOverride;
            }

            if (p_CheckBoxText != null)
            {
                CheckBox.Content = p_CheckBoxText;
            }
        }

        private void ConfirmationWindow_OnLoaded(object p_Sender, RoutedEventArgs p_E)
        {
            if (m_PlaySound)
            {
                SystemSounds.Exclamation.Play();
            }
        }

        private void CheckBox_OnClick(object p_Sender, RoutedEventArgs p_RoutedEventArgs)
        {
            if (CheckBox.IsChecked == true)
            {
                ProceedButton.Background = new SolidColorBrush(Color.FromRgb(80, 152, 127)) { Opacity = 1 };
                ProceedButton.IsHitTestVisible = true;
            }
            else
            {
                // Dims whichever brush is current, which after a first tick is the green brush
                // created above.
                ProceedButton.Background.Opacity = 0.2f;
                ProceedButton.IsHitTestVisible = false;
            }
        }
    }
}
