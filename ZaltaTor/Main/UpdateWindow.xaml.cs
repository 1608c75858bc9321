/*
 * Keeps the update window centred in the screen work area, re-centring it after every size change.
 */
using System;
using System.Windows;
using ZaltaTor.Helpers;

namespace ZaltaTor.Main
{
    public partial class UpdateWindow
    {
        public UpdateWindow()
        {
            this.InitializeComponent();

            this.SizeChanged += this.UpdateWindow_SizeChanged;
            this.MouseLeftButtonDown += WindowHelper.OnDrag;
            this.CloseButton.Click += WindowHelper.CloseAppButton_Click;
        }

        private void UpdateWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                var _workArea = SystemParameters.WorkArea;
                // With a 1920×1040 work area at the origin and a 600×200 window, Left becomes 660
                // and Top 420.
                Left = (_workArea.Width - e.NewSize.Width) / 2 + _workArea.Left;
                Top = (_workArea.Height - e.NewSize.Height) / 2 + _workArea.Top;
            } catch (Exception) { /* ignore */ }
        }
    }
}
