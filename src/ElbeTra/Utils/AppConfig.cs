/*
 * Derives the launcher and game folders as subfolders of an ElbeTra directory in the user's
 * roaming application-data folder.
 */
using System;
using System.IO;

namespace GameLauncher.Utils
{
    public static class AppConfig
    {
        private static readonly string ElbeTraPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElbeTra");

        public static string LauncherPath => Path.Combine(ElbeTraPath, "launcher");

        public static string GamePath => Path.Combine(ElbeTraPath, "game");
    }
}
