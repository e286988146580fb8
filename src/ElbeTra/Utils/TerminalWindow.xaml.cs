/*
 * Provides one lazily created terminal window that shows output lines and passes typed commands to
 * a handler set from outside. Output calls are queued on the window's dispatcher, so other threads
 * may write, and Escape hides the window as closing does.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace GameLauncher.Utils
{
    public partial class TerminalWindow : Window
    {
        private static TerminalWindow _instance;
        private Action<string> _commandHandler;

        /// <summary>
        /// Created on first access and reused afterwards, since the window is only hidden, never
        /// closed.
        /// </summary>
        public static TerminalWindow Instance => _instance ??= new TerminalWindow();

        private TerminalWindow()
        {
            InitializeComponent();
        }

        public void SetCommandHandler(Action<string> commandHandler)
        {
            _commandHandler = commandHandler;
        }

        public void WriteLine(string line)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OutputText.AppendText(line + Environment.NewLine);
                OutputText.ScrollToEnd();
            }));
        }

        public void Clear()
        {
            // Queued like WriteLine, so that lines written before it are cleared too.
            Dispatcher.BeginInvoke(new Action(() => OutputText.Clear()));
        }

        private void CommandInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Blank input is ignored and left in the box. Otherwise the command is trimmed and the
            // box is cleared before the handler runs; with no handler set, the command is dropped.
            if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(CommandInput.Text))
            {
                var command = CommandInput.Text.Trim();
                CommandInput.Clear();
                _commandHandler?.Invoke(command);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Hide();
                e.Handled = true;
            }
        }

        // Closing only hides the terminal, so that Ctrl+Alt+T can show it again.
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            // e.Cancel is set before the base call, so Closing subscribers see the cancelled
            // state.
            base.OnClosing(e);
        }
    }
}
