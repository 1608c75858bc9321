using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZaltaTor.Main
{
    /// <summary>
    /// Logique d'interaction pour MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window
    {
	    public MessageWindow(Window p_Owner, string p_Message)
        {
	        InitializeComponent();

	        Message.Text = p_Message;
	        Owner = p_Owner;
        }
	    
	    public MessageWindow(Window p_Owner, string p_Message, string p_Title)
	    {
		    InitializeComponent();
		    Title = p_Title;
		    Message.Text = p_Message;
		    Owner = p_Owner;
	    }
	    
	    /// <summary>
	    /// p_ForceOnActiveState chooses between re-centering on every activation and centering once
	    /// after the first render.
	    /// </summary>
	    public MessageWindow(Window p_Owner, string p_Message, string? p_Title, bool p_CanClose, bool p_ForceOnActiveState)
	    {
		    InitializeComponent();

		    Title = p_Title;
		    Message.Text = p_Message;
		    Owner = p_Owner;

		    // With p_CanClose false the user cannot close the window, so the caller must close it
		    // in code.
		    CloseButton.IsEnabled = p_CanClose;

		    if (p_ForceOnActiveState)
		    {
			    Activated += (_, _) =>
			    {
				    HandleActive();
			    };
		    }
		    else
		    {
			    ContentRendered += (_, _) => HandleActive();
		    }

		    return;

		    void HandleActive()
		    {
			    // Centers on the primary screen's working area, not on the owner, using the
			    // window's Width and Height.
			    System.Drawing.Rectangle desktopSize = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;
			    Left = (desktopSize.Width - Width) / 2;
			    Top = (desktopSize.Height - Height) / 2;
		    }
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
    }
}
