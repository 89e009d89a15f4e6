using System;
using System.Windows.Input;

namespace Solrivik
{
    /// <summary>
    /// <para>[JA]</para>
    /// <para>ショートカットキーのコマンド</para>
    /// <para>[EN]</para>
    /// <para>Command of a keyboard shortcut; it runs the given action and can always execute</para>
    /// </summary>
    public class ShortcutCommand : ICommand
    {
        private readonly Action action;

        public ShortcutCommand(Action action)
        {
            this.action = action;
        }

        // Always executable, so the event is never raised.
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => action();
    }
}
