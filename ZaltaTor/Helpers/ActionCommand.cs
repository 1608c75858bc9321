/*
 * Command that runs a settable delegate and gates it with a replaceable predicate, which defaults
 * to true.
 */
using System.Windows.Input;

namespace ZaltaTor.Helpers
{
    public sealed class ActionCommand : ICommand
    {
        #region Command Logic

        private Func<bool> m_CanExecute = () => { return true; };
        public bool CanExecute(Object? p_Sender) => m_CanExecute();
      
        public event EventHandler? CanExecuteChanged;

        public Action? OnExecute;
        /// <summary>
        /// The parameter is ignored, and an unset OnExecute does nothing.
        /// </summary>
        public void Execute(Object? p_Sender) => OnExecute?.Invoke();

        /// <summary>
        /// Replacing the predicate raises CanExecuteChanged at once, so bound controls re-query
        /// CanExecute.
        /// </summary>
        public void ChangeCanExecute(Func<bool> p_CanExecute)
        {
            m_CanExecute = p_CanExecute;
            RaiseCanExecuteChanged();
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        #endregion
    }
}
