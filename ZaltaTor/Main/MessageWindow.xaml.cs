/*
 * Shows a message dialog centred on its owner, with optional message text, title, OK button and an
 * exclamation sound on load.
 */
using System.Media;
using System.Windows;
using ZaltaTor.Helpers;

namespace ZaltaTor.Main
{
    public partial class MessageWindow
    {
        private readonly bool m_PlaySound;

        public MessageWindow(Window p_WindowOwner, string p_Message = null, string p_TitleOverride = null, bool p_ShowOkButton = true,
            bool p_PlaySound = true)
        {
            // Owner is set before the window is shown so that CenterOwner can position it against
            // that window.
            Owner = p_WindowOwner;
            m_PlaySound = p_PlaySound;

            InitializeComponent();

            OkButton.Click += WindowHelper.CloseButton_Click;
            MouseLeftButtonDown += WindowHelper.OnDrag;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Null arguments leave the text that the markup already sets.
            if (p_Message != null)
                Message.Text = p_Message;

            if (p_TitleOverride != null)
                Title.Text = p_TitleOverride;

            if (!p_ShowOkButton)
                OkButton.Visibility = Visibility.Collapsed;
        }

        private void MessageWindow_OnLoaded(object p_Sender, RoutedEventArgs p_E)
        {
            // Playing the sound on Loaded ties it to the window appearing rather than to its
            // construction.
            if (m_PlaySound)
                SystemSounds.Exclamation.Play();
        }
    }
}
