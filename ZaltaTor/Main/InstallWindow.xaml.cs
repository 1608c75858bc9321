/*
 * Hosts the install dialog, wiring its close button and drag to WindowHelper handlers, and hands
 * itself to its InstallWindowViewModel once loaded so the view model can own dialogs and close it.
 */
using ZaltaTor.Helpers;
using System;
using System.Windows;

namespace ZaltaTor.Main
{
    /// <summary>
    /// Interaction logic for InstallWindow.xaml
    /// </summary>
    public partial class InstallWindow : Window
    {
        public InstallWindow()
        {
            InitializeComponent();

            CloseButton.Click += WindowHelper.CloseButton_Click;
            this.MouseLeftButtonDown += WindowHelper.OnDrag;

            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        private void InstallWindow_OnLoaded(object p_Sender, RoutedEventArgs p_E)
        {
            // DataContext must already hold an InstallWindowViewModel by the Loaded event;
            // anything else throws.
            if (DataContext is not InstallWindowViewModel vm)
                throw new NullReferenceException("The data context of the install window is null.");

            vm.OnLoaded(this);
        }
    }
}
