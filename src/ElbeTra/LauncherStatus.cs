/*
 * Names the launcher's states: checking, downloading, ready or failed.
 */
namespace GameLauncher
{
    internal enum LauncherStatus
    {
        Checking,
        Ready,
        Failed,
        DownloadingGame,
        DownloadingUpdate
    }
}
