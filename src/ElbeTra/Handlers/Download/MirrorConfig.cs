/*
 * Builds the download URL list for a file: one URL made of the server base and the file name. The
 * base comes from an environment variable, or a built-in default when it is unset or empty.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GameLauncher.Handlers.Download
{
    public class MirrorConfig
    {
        private const string ServerUrlVariable = "ELBETRA_SERVER_URL";
        private const string DefaultServerUrl = "https://elbetra.example";

        // The mirror system was removed: every download uses the main server.
        public Task<List<string>> GetMirrorUrls(string fileName)
        {
            var serverUrl = Environment.GetEnvironmentVariable(ServerUrlVariable);
            if (string.IsNullOrEmpty(serverUrl))
            {
                serverUrl = DefaultServerUrl;
            }
            // TrimEnd avoids a double slash when the base ends in '/'.
            return Task.FromResult(new List<string> { $"{serverUrl.TrimEnd('/')}/{fileName}" });
        }
    }
}
