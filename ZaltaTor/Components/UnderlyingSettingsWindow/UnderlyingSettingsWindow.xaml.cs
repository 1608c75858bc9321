/*
 * Places this window under the mouse cursor, horizontally centred on it, once its content has
 * rendered.
 */
using System;
using System.Windows;
using System.Windows.Media;

using Forms = System.Windows.Forms;
using ZaltaTor.Helpers;

namespace ZaltaTor.Components.UnderlyingSettingsWindow
{
    public partial class UnderlyingSettingsWindow
    {
        public UnderlyingSettingsWindow()
        {
            this.InitializeComponent();

            this.CloseButton.Click += WindowHelper.HideWindow_Click;
        }

        protected override void OnContentRendered(EventArgs p_Event)
        {
            base.OnContentRendered(p_Event);

            // Positioning waits for rendering so that ActualWidth holds the laid-out width used
            // for centring.
            this.MoveWindowUnderCursor();
        }

        private void MoveWindowUnderCursor()
        {
            /* Useful for multi-monitor setups */
            Matrix _transformMatrix =
                PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;

            // The cursor position arrives in device pixels and the transform converts it to WPF
            // units, e.g. (1500, 300) at 150% scaling becomes (1000, 200), so a 400-wide window
            // gets Left 800 and Top 200.
            Point _currentMousePosition = _transformMatrix.Transform(this.GetMousePosition());

            this.Left = _currentMousePosition.X - ActualWidth / 2;
            this.Top = _currentMousePosition.Y;
        }

        /// <summary>
        /// Gets the mouse position.
        /// </summary>
        public Point GetMousePosition()
        {
            System.Drawing.Point _mousePosition = Forms.Control.MousePosition;
            return new Point(_mousePosition.X, _mousePosition.Y);
        }
    }
}
