// Stand-in for the ElbeTra Server, which can't be had. It serves on 127.0.0.1 (port
// ELBETRA_SERVER_PORT, 8080 by default) what the launcher downloads: version.json, read from
// stubs/files at each request, and client.zip, data.zip and misc.zip, made at start from the
// plain files in stubs/files and the game stand-in's build in stubs/build. Run it from the
// repository root.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace ElbeTraServer
{
    public static class Program
    {
        private const string FilesPath = "stubs/files";
        private const string GameBuildFile = "stubs/build/ElbeTraGame.exe";

        public static void Main()
        {
            var zips = new Dictionary<string, byte[]>
            {
                ["client.zip"] = MakeZip(("ElbeTra_gl.exe", GameBuildFile), ("ElbeTra_dx.exe", GameBuildFile)),
                ["data.zip"] = MakeZip(("ElbeTra.dat", Path.Combine(FilesPath, "ElbeTra.dat"))),
                ["misc.zip"] = MakeZip(("libEGL.dll", Path.Combine(FilesPath, "libEGL.dll")),
                    ("libGLESv2.dll", Path.Combine(FilesPath, "libGLESv2.dll")))
            };

            var port = Environment.GetEnvironmentVariable("ELBETRA_SERVER_PORT") ?? "8080";
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"ElbeTra Server stand-in listening on http://127.0.0.1:{port}/");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var fileName = request.Url.AbsolutePath.TrimStart('/');
                try
                {
                    var body = fileName == "version.json"
                        ? File.ReadAllBytes(Path.Combine(FilesPath, fileName))
                        : zips.GetValueOrDefault(fileName);
                    if (body == null || (request.HttpMethod != "GET" && request.HttpMethod != "HEAD"))
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        context.Response.ContentLength64 = body.Length;
                        if (request.HttpMethod == "GET")
                        {
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                    }
                    Console.WriteLine($"{request.HttpMethod} /{fileName} {context.Response.StatusCode}");
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{request.HttpMethod} /{fileName} failed: {ex.Message}");
                }
            }
        }

        private static byte[] MakeZip(params (string EntryName, string FilePath)[] entries)
        {
            using var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var (entryName, filePath) in entries)
                {
                    archive.CreateEntryFromFile(filePath, entryName);
                }
            }
            return stream.ToArray();
        }
    }
}
