using System.Windows;
using System.Windows.Input;

namespace ZaltaTor.Main
{
    public partial class ConfirmationWindow
    {
	    /// <summary>
	    /// The caller's handler runs when Continue is clicked.
	    /// </summary>
	    public ConfirmationWindow(Window p_Owner, RoutedEventHandler p_ClickEventHandler, string p_TitleText, string p_MessageText, bool p_AgreeIsEnableByDefault, bool p_AgreeIsChecked)
	    {
		    InitializeComponent();
		    Owner = p_Owner;

		    Title = p_TitleText;
		    TitleText.Text = p_TitleText;
		    MessageText.Text = p_MessageText;

		    AgreeButton.IsEnabled = p_AgreeIsEnableByDefault;
		    AgreeToggle.IsOn = p_AgreeIsChecked;

		    Continue.Click += p_ClickEventHandler;
	    }
        
        private void Window_MouseDown(object p_Sender, MouseButtonEventArgs p_E)
        {
	        if (p_E.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Button_Click(object p_Sender, RoutedEventArgs p_E)
        {
            Close();
        }

        /// <summary>
        /// Continue and AgreeButton both follow the toggle. The constructor sets only AgreeButton,
        /// so Continue's initial state comes from the markup.
        /// </summary>
        private void OnClick_AgreeToggle(object _, RoutedEventArgs _1)
        {
            AgreeButton.IsEnabled = AgreeToggle.IsOn;
            Continue.IsEnabled = AgreeToggle.IsOn;
        }
    }
}
