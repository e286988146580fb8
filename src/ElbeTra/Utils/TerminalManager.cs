using System;
using System.Windows.Input;

namespace GameLauncher.Utils
{
    public class TerminalManager
    {
        public TerminalManager(Action<string> log)
        {
        }

        // The debug terminal is part of every build.
        public bool IsTerminalEnabled => true;

        public static bool IsTerminalHotkey(KeyEventArgs e)
        {
            // While Alt is held, WPF reports the letter in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var modifiers = e.KeyboardDevice.Modifiers;
            return key == Key.T && modifiers.HasFlag(ModifierKeys.Control) && modifiers.HasFlag(ModifierKeys.Alt);
        }
    }
}
