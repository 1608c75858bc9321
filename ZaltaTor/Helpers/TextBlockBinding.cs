/*
 * Adds a bindable Text value, starting empty, to the shared element bindings.
 */
namespace ZaltaTor.Helpers
{
    public class TextBlockBinding : FrameworkObjectBinding
    {
        private string m_Text = string.Empty;

        public string Text { get => m_Text; set => SetField(ref m_Text, value); }
    }
}
