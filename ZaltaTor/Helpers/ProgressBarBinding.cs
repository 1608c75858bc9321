namespace ZaltaTor.Helpers
{
    public class ProgressBarBinding : FrameworkObjectBinding
    {
        /// <summary>
        /// The initial value is 20, and it shows as-is until a caller sets another value.
        /// </summary>
        private double m_Value = 20;

        public TextBlockBinding TextBlock { get; set; } = new();
        public double Value { get => m_Value; set => SetField(ref m_Value, value); }
        public string TextBackup = "";  // Stores the old string in full; used for updater progress.
    }
}
