/*
 * Tests DotNetRuntimeInstaller.EnsureDotNet10RuntimesAsync against a local HTTP server and a shell
 * script posing as the x86 dotnet host. The constructor picks a free port, starts ServeAsync,
 * moves into a temporary directory and points the metadata variable and the Serilog logger at this
 * test's state. Each test then sets metadata and installer bytes, writes the fake host's runtime
 * list and checks the result, per-path request counts and collected log events. Dispose restores
 * the process-wide settings before it deletes the directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace SetupHelper.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running beside any other test.
/// </summary>
[CollectionDefinition(nameof(ProcessWideState), DisableParallelization = true)]
public class ProcessWideState
{
}

/// <summary>
/// Runs DotNetRuntimeInstaller against release metadata and an installer served from 127.0.0.1 and
/// a fake x86 host. The tests change the current directory, an environment variable and the
/// Serilog logger, so they run alone. The fake host is a shell script, so they need a Unix system.
/// </summary>
[UnsupportedOSPlatform("windows")]
[Collection(nameof(ProcessWideState))]
public sealed class DotNetRuntimeInstallerTests : IDisposable
{
    // On Linux this Windows path is a relative file name: the installer looks for it, and starts it,
    // in the current directory.
    private const string DotNetX86Path = @"C:\Program Files (x86)\dotnet\dotnet.exe";
    /// <summary>
    /// It is set to the local server's releases.json, so the installer's metadata request is served
    /// by ServeAsync.
    /// </summary>
    private const string MetadataVariable = "SETUPHELPER_RELEASE_METADATA_URL";

    private readonly string workDirectory = Directory.CreateTempSubdirectory("setuphelper-tests-").FullName;
    private readonly string previousDirectory = Directory.GetCurrentDirectory();
    private readonly HttpListener listener = new();
    /// <summary>
    /// This maps a request path to its hit count. ServeAsync updates it on another thread, so every
    /// access takes its lock.
    /// </summary>
    private readonly Dictionary<string, int> requests = new();
    private readonly CollectingSink logEvents = new();
    private readonly string baseUrl;
    private byte[] installerBytes = [];
    private string metadata = "";

    public DotNetRuntimeInstallerTests()
    {
        // Port 0 asks the OS for a free port. The listener is stopped so HttpListener can bind
        // that port.
        var freePort = new TcpListener(IPAddress.Loopback, 0);
        freePort.Start();
        var port = ((IPEndPoint)freePort.LocalEndpoint).Port;
        freePort.Stop();

        baseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // The serving loop runs unawaited and ends when listener.Close makes GetContextAsync fail.
        _ = ServeAsync();

        // The fake host's relative path resolves against this directory, so it must be set before
        // the installer runs.
        Directory.SetCurrentDirectory(workDirectory);
        Environment.SetEnvironmentVariable(MetadataVariable, baseUrl + "releases.json");
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Sink(logEvents)
            .CreateLogger();
    }

    public void Dispose()
    {
        Log.CloseAndFlush();
        Environment.SetEnvironmentVariable(MetadataVariable, null);
        Directory.SetCurrentDirectory(previousDirectory);
        listener.Close();
        // The current directory is moved out of the work directory before the directory is
        // deleted.
        Directory.Delete(workDirectory, true);
    }

    [Fact]
    public async Task BothRuntimesCurrent_ReturnsTrueWithoutDownload()
    {
        // The hash "00" is never used, because no download is expected.
        ServeMetadata("10.0.2", installerHash: "00");
        // WindowsDesktop has 10.0.2 beside an older 10.0.1, and AspNetCore has 10.0.3, above the
        // latest release. The test expects both to count as current.
        WriteFakeHost(
            "Microsoft.NETCore.App 10.0.2 [x]",
            "Microsoft.WindowsDesktop.App 10.0.1 [x]",
            "Microsoft.WindowsDesktop.App 10.0.2 [x]",
            "Microsoft.AspNetCore.App 10.0.3 [x]");

        var result = await DotNetRuntimeInstaller.EnsureDotNet10RuntimesAsync();

        Assert.True(result);
        Assert.Equal(1, RequestCount("/releases.json"));
        Assert.Equal(0, RequestCount("/installer.exe"));
    }

    [Fact]
    public async Task RuntimeTooOldAndInstallerFailsSha512Check_ReturnsFalse()
    {
        // The served bytes differ from the bytes whose hash the metadata gives, so the SHA-512
        // check must fail.
        installerBytes = "not the installer the metadata describes"u8.ToArray();
        var hashOfOtherBytes = Convert.ToHexString(SHA512.HashData("the real installer"u8.ToArray()));
        ServeMetadata("10.0.2", hashOfOtherBytes);
        // WindowsDesktop 10.0.1 is below the latest 10.0.2, which forces a download.
        WriteFakeHost(
            "Microsoft.WindowsDesktop.App 10.0.1 [x]",
            "Microsoft.AspNetCore.App 10.0.2 [x]");

        var result = await DotNetRuntimeInstaller.EnsureDotNet10RuntimesAsync();

        Assert.False(result);
        // Exactly one installer download is expected, and it must end in an Error event whose
        // template mentions SHA-512.
        Assert.Equal(1, RequestCount("/installer.exe"));
        Assert.Contains(
            logEvents.Events,
            logEvent => logEvent.Level == LogEventLevel.Error
                && logEvent.MessageTemplate.Text.Contains("SHA-512"));
    }

    /// <summary>
    /// Puts an executable script under the x86 host's name that prints the given
    /// --list-runtimes lines.
    /// </summary>
    private void WriteFakeHost(params string[] runtimeLines)
    {
        // Each line is wrapped in single quotes and echoed, so the script prints the lines exactly
        // as given.
        var script = "#!/bin/sh\n" + string.Concat(runtimeLines.Select(line => $"echo '{line}'\n"));
        var path = Path.Combine(workDirectory, DotNetX86Path);
        File.WriteAllText(path, script);
        // Only the owner gets read, write and execute, which is enough for the installer to start
        // the script through its #!/bin/sh line.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private void ServeMetadata(string latestRelease, string installerHash)
    {
        // Only the win-x86 .exe entry carries the hash and points to installer.exe, the one
        // installer path ServeAsync answers. The zip and x64 entries would get 404.
        string Section(string fileName) => $$"""
            {
              "files": [
                { "name": "{{fileName}}.zip", "rid": "win-x86", "url": "{{baseUrl}}installer.zip" },
                { "name": "{{fileName}}.exe", "rid": "win-x64", "url": "{{baseUrl}}installer-x64.exe" },
                { "name": "{{fileName}}.exe", "rid": "win-x86", "url": "{{baseUrl}}installer.exe", "hash": "{{installerHash}}" }
              ]
            }
            """;

        // In the $$ raw string, {{...}} interpolates and single braces are literal JSON.
        metadata = $$"""
            {
              "latest-release": "{{latestRelease}}",
              "releases": [
                {
                  "release-version": "{{latestRelease}}",
                  "windowsdesktop": {{Section("windowsdesktop-runtime-win-x86")}},
                  "aspnetcore-runtime": {{Section("aspnetcore-runtime-win-x86")}}
                }
              ]
            }
            """;
    }

    private int RequestCount(string path)
    {
        lock (requests)
        {
            return requests.GetValueOrDefault(path);
        }
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            var path = context.Request.Url!.AbsolutePath;
            lock (requests)
            {
                requests[path] = requests.GetValueOrDefault(path) + 1;
            }

            byte[]? body = path switch
            {
                "/releases.json" => System.Text.Encoding.UTF8.GetBytes(metadata),
                "/installer.exe" => installerBytes,
                _ => null
            };

            // Paths other than the two known ones get 404 with an empty body.
            context.Response.StatusCode = body is null ? 404 : 200;
            context.Response.ContentType = path.EndsWith(".json") ? "application/json" : "application/octet-stream";
            if (body is not null)
            {
                await context.Response.OutputStream.WriteAsync(body);
            }

            // Closing the response sends it and frees the connection for the next GetContextAsync.
            context.Response.Close();
        }
    }

    /// <summary>
    /// Gathers every Serilog event in memory for assertions. Emit and Events share a lock, and
    /// Events returns a copy so tests can enumerate it while logging continues.
    /// </summary>
    private sealed class CollectingSink : ILogEventSink
    {
        private readonly List<LogEvent> events = new();

        public IReadOnlyList<LogEvent> Events
        {
            get
            {
                lock (events)
                {
                    return events.ToList();
                }
            }
        }

        public void Emit(LogEvent logEvent)
        {
            lock (events)
            {
                events.Add(logEvent);
            }
        }
    }
}
