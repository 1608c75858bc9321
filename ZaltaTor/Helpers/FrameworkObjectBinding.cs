using System.Windows;
using System.Windows.Media;

namespace ZaltaTor.Helpers
{
    /// <summary>
    /// Base for view-model objects bound to UI element properties. Every setter goes through
    /// SetField, inherited from ObservableObject.
    /// </summary>
    public class FrameworkObjectBinding : ObservableObject
    {
        /// <summary>
        /// Defaults to Visible, the zero value of the Visibility enum.
        /// </summary>
        private Visibility m_Visibility;
        /// <summary>
        /// Brushes start as new, non-null SolidColorBrush instances whose colour defaults to
        /// transparent.
        /// </summary>
        private SolidColorBrush m_BackgroundBrush = new();
        private SolidColorBrush m_BorderBrush = new();
        private SolidColorBrush m_ForegroundBrush = new();
        /// <summary>
        /// Enabled by default, so derived bindings only need to switch it off.
        /// </summary>
        private bool m_IsEnabled = true;

        /// <summary>
        /// Bound to Visibility of any UI element.
        /// </summary>
        public Visibility Visibility
        {
            get => m_Visibility;
            set => SetField(ref m_Visibility, value);
        }

        /// <summary>
        /// Bound to Background of any UI element.
        /// </summary>
        public SolidColorBrush BackgroundBrush
        {
            get => m_BackgroundBrush;
            set => SetField(ref m_BackgroundBrush, value);
        }

        /// <summary>
        /// Bound to BorderBrush of any UI element.
        /// </summary>
        public SolidColorBrush BorderBrush
        {
            get => m_BorderBrush;
            set => SetField(ref m_BorderBrush, value);
        }

        /// <summary>
        /// Bound to Foreground of any UI element.
        /// </summary>
        public SolidColorBrush ForegroundBrush
        {
            get => m_ForegroundBrush;
            set => SetField(ref m_ForegroundBrush, value);
        }

        /// <summary>
        /// Bound to IsEnabled of any UI element.
        /// </summary>
        public bool IsEnabled
        {
            get => m_IsEnabled;
            set => SetField(ref m_IsEnabled, value);
        }
    }
}
