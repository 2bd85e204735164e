/*
 * STAND-IN for the game publisher's catalog server, for trying the launcher on this machine. It
 * builds a sample catalog into a folder (manifest.json, notes, the screenshots in site/, and zip
 * builds of two exported games for linux-x64, linux-x86 and linux-arm64) and serves that folder
 * over HTTP on localhost. Each game zip is laid out as GamePack expects: an executable that writes
 * the arguments it got to logs/args.txt in its folder, a .pck, and data_<name>/ with <name>.dll,
 * <name>.runtimeconfig.json and a runtime dll. A launcher build, when given, is offered for this
 * machine's platform. The manifest carries each zip's SHA-256.
 *
 *   dotnet run --project stubs/CatalogServer -- [--port 8765] [--game-version 1.0.0]
 *       [--runtime 4.3] [--launcher-version 1.0.0 --launcher-dir <published launcher folder>]
 */
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace DravoNix.CatalogServer;

public static class Program
{
    public static void Main(string[] args)
    {
        string Arg(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
        var port = int.Parse(Arg("--port", "8765"));
        var root = Path.Combine(Path.GetTempPath(), "dravonix-catalog-" + port);
        Catalog.Build(root, $"http://localhost:{port}/", Arg("--game-version", "1.0.0"), Arg("--runtime", "4.3"),
            Arg("--launcher-version", "1.0.0"), args.Contains("--launcher-dir") ? Arg("--launcher-dir", "") : null);
        using var server = Catalog.Serve(root, port);
        Console.WriteLine($"Catalog at http://localhost:{port}/manifest.json (folder {root}); Ctrl+C stops.");
        Thread.Sleep(Timeout.Infinite);
    }
}

public static class Catalog
{
    /// <summary>Writes the sample catalog into root, with URLs under baseUrl.</summary>
    public static void Build(string root, string baseUrl, string gameVersion, string runtimeVersion, string launcherVersion, string? launcherDir)
    {
        if (Directory.Exists(root))
            Directory.Delete(root, true);
        Directory.CreateDirectory(Path.Combine(root, "builds"));
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "site")))
            File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(root, "frost-harbor.txt"),
            "Портовый городок во льдах. Чините ледокол, торгуйте с рыбаками и переживите полярную ночь.");

        Dictionary<string, object> Builds(string id, string name, string version)
        {
            var builds = new Dictionary<string, object>();
            foreach (var (platform, suffix) in new[] { ("linux-x64", ".x86_64"), ("linux-x86", ".x86_32"), ("linux-arm64", ".arm64") })
            {
                var zip = $"builds/{id}-{version}-{platform}.zip";
                WriteGameZip(Path.Combine(root, zip), name, suffix, version, runtimeVersion + " " + platform);
                builds[platform] = Build(root, baseUrl, zip);
            }
            return builds;
        }

        var launcherBuilds = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(launcherDir))
        {
            // This machine's platform id, as the launcher's InstallPaths.PlatformId() computes it.
            var platform = (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux")
                           + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
            var zip = $"builds/launcher-{launcherVersion}-{platform}.zip";
            ZipFile.CreateFromDirectory(launcherDir, Path.Combine(root, zip));
            launcherBuilds[platform] = Build(root, baseUrl, zip);
        }
        var manifest = new
        {
            launcher = new { version = launcherVersion, builds = launcherBuilds },
            games = new object[]
            {
                new
                {
                    id = "ember-trail", title = "Ember Trail", version = gameVersion, minVersion = "1.0.0",
                    description = "Тропа углей: пройдите через выжженные холмы, разжигая маяки для каравана.",
                    logoUrl = baseUrl + "ember-1.png", logoUrls = new[] { baseUrl + "ember-anim.gif" },
                    platforms = Builds("ember-trail", "EmberTrail", gameVersion),
                },
                new
                {
                    id = "frost-harbor", title = "Frost Harbor", version = "0.9.0",
                    notesUrl = baseUrl + "frost-harbor.txt", logoUrl = baseUrl + "frost-1.png",
                    platforms = Builds("frost-harbor", "FrostHarbor", "0.9.0"),
                },
            },
        };
        File.WriteAllText(Path.Combine(root, "manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Serves root's files on localhost until disposed.</summary>
    public static IDisposable Serve(string root, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
                try
                {
                    if (path.StartsWith(root) && File.Exists(path))
                    {
                        var bytes = await File.ReadAllBytesAsync(path);
                        context.Response.ContentLength64 = bytes.Length;
                        await context.Response.OutputStream.WriteAsync(bytes);
                    }
                    else
                        context.Response.StatusCode = 404;
                }
                catch (Exception) { }
                context.Response.Close();
            }
        });
        return listener;
    }

    private static object Build(string root, string baseUrl, string relative)
        => new { url = baseUrl + relative, sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, relative)))).ToLowerInvariant() };

    // An exported Godot game: runtime files depend on the runtime only, payload files on the version.
    private static void WriteGameZip(string path, string name, string suffix, string version, string runtime)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string entryName, string text, int mode = 0b110_100_100)
        {
            var entry = zip.CreateEntry(entryName);
            entry.ExternalAttributes = mode << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write(text);
        }
        Add(name + suffix, "#!/bin/sh\n# " + runtime + "\nd=$(dirname \"$0\")\nmkdir -p \"$d/logs\"\nprintf '%s\\n' \"$@\" > \"$d/logs/args.txt\"\n", 0b111_101_101);
        Add(name + ".pck", "GDPC " + name + " " + version);
        Add($"data_{name}/{name}.dll", "payload " + version);
        Add($"data_{name}/{name}.runtimeconfig.json", "{}");
        Add($"data_{name}/GodotSharp.dll", "runtime " + runtime);
    }
}
