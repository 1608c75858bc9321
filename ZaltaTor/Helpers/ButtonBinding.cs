using System.Windows;

namespace ZaltaTor.Helpers
{
    /// <summary>
    /// View-model side of a button. Appearance comes from FrameworkObjectBinding, and every command
    /// starts as a new instance, so bindings have a target without setup.
    /// </summary>
    public class ButtonBinding : FrameworkObjectBinding
    {
        private object m_Content;

        /// <summary>
        /// Can be either a control (e.g. image) or plain text.
        /// </summary>
        public object Content 
        { 
            get => m_Content; 
            set => SetField(ref m_Content, value); 
        }

        /// <summary>
        /// Command executed when this button is clicked.
        /// </summary>
        public ActionCommand Command { get; set; } = new ActionCommand();

        /// <summary>
        /// Command executed when the mouse hovers over this button.
        /// </summary>
        public ActionCommand MouseEnterCommand { get; set; } = new ActionCommand();

        /// <summary>
        /// Command executed when the mouse leaves this button.
        /// </summary>
        public ActionCommand MouseLeaveCommand { get; set; } = new ActionCommand();
    }
}
