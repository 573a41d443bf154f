/*
 * Makes sure the 32-bit .NET 10 Windows Desktop and ASP.NET Core runtimes are present at a
 * required version, installing them when they are not. EnsureDotNet10RuntimesAsync reads the
 * top-level "latest-release" value from the release metadata once and uses it as the minimum for
 * both runtimes. For each runtime it asks the x86 dotnet host for the highest installed 10.x
 * version. When that version is missing or older, InstallRuntimeAsync looks up the win-x86
 * installer in the metadata, downloads it to a temporary file, checks its SHA-512 when a hash is
 * given, runs it silently and queries the host again. Each HTTP step uses its own short-lived
 * HttpClient, and failures are logged through Serilog and reported to the caller as false.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace SetupHelper;

/// <summary>
/// Überprüft, ob die .NET 10 Runtimes installiert sind
/// und installiert sie gegebenenfalls.
/// </summary>
public static class DotNetRuntimeInstaller
{
    /// <summary>
    /// Only runtimes reported by this 32-bit host are counted. When the file is absent,
    /// GetInstalledRuntimeVersion returns null, which callers treat as "not installed".
    /// </summary>
    private const string DotNetX86Path = @"C:\Program Files (x86)\dotnet\dotnet.exe";
    // The environment variable SETUPHELPER_RELEASE_METADATA_URL, where set, is read in its place.
    private const string ReleaseMetadataUrl = "https://dotnetcli.blob.core.windows.net/dotnet/release-metadata/10.0/releases.json";

    /// <summary>
    /// Returns true only when both runtimes are at or above the latest version, either already or
    /// after installation. Desktop is handled first, and if its install fails ASP.NET Core is not
    /// checked at all. Exceptions from the metadata fetch or from Version.Parse end in the catch
    /// below and give false.
    /// </summary>
    public static async Task<bool> EnsureDotNet10RuntimesAsync()
    {
        try
        {
            // The string is later parsed with Version.Parse, so a value like "10.0.2" compares
            // field by field. A value with a suffix such as "-preview" throws FormatException and
            // is caught below.
            var latestVersion =
                await GetLatestReleaseVersionAsync();

            Serilog.Log.Information(
                "Aktuelle .NET 10 Version: {Version}",
                latestVersion);

            var desktopVersion =
                GetInstalledRuntimeVersion(
                    "Microsoft.WindowsDesktop.App");

            // Null covers "no 10.x runtime listed" as well as "host missing or failed", and both
            // lead to an install. Example: installed 10.0.1 against latest 10.0.2 installs, while
            // installed 10.0.3 against 10.0.2 is kept.
            if (desktopVersion is null ||
                desktopVersion < Version.Parse(latestVersion))
            {
                Serilog.Log.Information(
                    ".NET 10 Desktop Runtime muss installiert/aktualisiert werden. Installiert={InstalledVersion}, benötigt={RequiredVersion}",
                    desktopVersion?.ToString() ?? "nicht installiert",
                    latestVersion);

                // A failed Desktop install returns at once, so the ASP.NET Core check below never
                // runs.
                if (!await InstallRuntimeAsync(
                    RuntimeType.Desktop,
                    latestVersion,
                    ".NET 10 Desktop Runtime"))
                {
                    return false;
                }
            }
            else
            {
                Serilog.Log.Debug(
                    ".NET 10 Desktop Runtime ist aktuell: {Version}",
                    desktopVersion);
            }

            var aspNetVersion =
                GetInstalledRuntimeVersion(
                    "Microsoft.AspNetCore.App");

            if (aspNetVersion is null ||
                aspNetVersion < Version.Parse(latestVersion))
            {
                Serilog.Log.Information(
                    "ASP.NET Core 10 Runtime muss installiert/aktualisiert werden. Installiert={InstalledVersion}, benötigt={RequiredVersion}",
                    aspNetVersion?.ToString() ?? "nicht installiert",
                    latestVersion);

                if (!await InstallRuntimeAsync(
                    RuntimeType.AspNetCore,
                    latestVersion,
                    "ASP.NET Core 10 Runtime"))
                {
                    return false;
                }
            }
            else
            {
                Serilog.Log.Debug(
                    "ASP.NET Core 10 Runtime ist aktuell: {Version}",
                    aspNetVersion);
            }

            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(
                ex,
                "Die benötigten .NET 10 Runtimes konnten nicht überprüft oder installiert werden.");

            return false;
        }
    }

    /// <summary>
    /// Runs "--list-runtimes" on the x86 host and returns the highest 10.x version listed for
    /// runtimeName. Returns null when the host is missing, does not start, exits non-zero, lists no
    /// matching entry, or throws.
    /// </summary>
    private static Version? GetInstalledRuntimeVersion(
        string runtimeName)
    {
        if (!File.Exists(DotNetX86Path))
        {
            Serilog.Log.Debug(
                "dotnet.exe x86 wurde nicht gefunden: {Path}",
                DotNetX86Path);

            return null;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = DotNetX86Path,
            Arguments = "--list-runtimes",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        try
        {
            using var process = Process.Start(startInfo);

            if (process is null)
            {
                Serilog.Log.Error(
                    "dotnet.exe konnte nicht gestartet werden.");

                return null;
            }

            // Output is read to the end before WaitForExit, so the child is not left blocked
            // writing to a full redirected stdout pipe.
            var output =
                process.StandardOutput.ReadToEnd();

            var error =
                process.StandardError.ReadToEnd();

            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                Serilog.Log.Error(
                    "dotnet --list-runtimes ist fehlgeschlagen. ExitCode={ExitCode}, Output={Output}, Error={Error}",
                    process.ExitCode,
                    output,
                    error);

                return null;
            }

            Version? highestVersion = null;

            // Lines look like "Microsoft.AspNetCore.App 10.0.1 [path]". Splitting on spaces gives
            // parts[1] = "10.0.1".
            foreach (var line in output.Split(
                ['\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries))
            {
                // The trailing space makes the prefix match only the exact name, not a longer name
                // starting with the same text. Case is ignored.
                if (!line.StartsWith(
                    runtimeName + " ",
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var parts = line.Split(
                    ' ',
                    StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length < 2)
                {
                    continue;
                }

                // Entries with a suffix, such as "10.0.0-rc.1", fail TryParse and are skipped.
                if (!Version.TryParse(
                    parts[1],
                    out var version))
                {
                    continue;
                }

                // Only major version 10 counts, so an 11.0.0 entry is ignored even though it is
                // higher.
                if (version.Major != 10)
                {
                    continue;
                }

                // Keeps the maximum over all matching lines. Example: 10.0.0 and 10.0.2 give
                // 10.0.2.
                if (highestVersion is null ||
                    version > highestVersion)
                {
                    highestVersion = version;
                }
            }

            if (highestVersion is not null)
            {
                Serilog.Log.Debug(
                    "Installierte x86 Runtime {RuntimeName}: {Version}",
                    runtimeName,
                    highestVersion);
            }
            else
            {
                Serilog.Log.Debug(
                    "Keine .NET 10 x86 Runtime {RuntimeName} gefunden.",
                    runtimeName);
            }

            return highestVersion;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(
                ex,
                "Fehler beim Ermitteln der installierten Runtime {RuntimeName}.",
                runtimeName);

            return null;
        }
    }

    /// <summary>
    /// Returns the string in the top-level "latest-release" property. A null document, a missing
    /// property or a blank value throws InvalidOperationException, and HTTP or JSON errors
    /// propagate to the caller.
    /// </summary>
    private static async Task<string> GetLatestReleaseVersionAsync()
    {
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(2)
        };

        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
            "SetupHelper/1.0");

        using var response =
            await httpClient.GetFromJsonAsync<JsonDocument>(
                Environment.GetEnvironmentVariable("SETUPHELPER_RELEASE_METADATA_URL") ?? ReleaseMetadataUrl)
            ?? throw new InvalidOperationException(
                "Die .NET 10 Release-Metadaten konnten nicht geladen werden.");

        var root = response.RootElement;

        if (!root.TryGetProperty(
            "latest-release",
            out var latestReleaseElement))
        {
            throw new InvalidOperationException(
                "Die Eigenschaft 'latest-release' wurde nicht gefunden.");
        }

        var latestRelease =
            latestReleaseElement.GetString();

        // Also catches a JSON null, for which GetString returns null.
        if (string.IsNullOrWhiteSpace(latestRelease))
        {
            throw new InvalidOperationException(
                "Die aktuelle .NET 10 Release-Version ist leer.");
        }

        return latestRelease;
    }

    /// <summary>
    /// Version is the matched "release-version" string, Url the installer link, and Hash the
    /// optional "hash" value, which may be null.
    /// </summary>
    private sealed record RuntimeDownload(
        string Version,
        string Url,
        string? Hash);

    /// <summary>
    /// Loads the metadata again, independently of GetLatestReleaseVersionAsync. Finds the release
    /// whose "release-version" equals version, ignoring case. In that release's "windowsdesktop" or
    /// "aspnetcore-runtime" section, returns the first file with rid "win-x86", a name ending in
    /// ".exe" and a non-blank url.
    /// </summary>
    private static async Task<RuntimeDownload> GetRuntimeDownloadAsync(
        RuntimeType runtimeType,
        string version)
    {
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(2)
        };

        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
            "SetupHelper/1.0");

        using var root =
            await httpClient.GetFromJsonAsync<JsonDocument>(
                Environment.GetEnvironmentVariable("SETUPHELPER_RELEASE_METADATA_URL") ?? ReleaseMetadataUrl)
            ?? throw new InvalidOperationException(
                "Die .NET 10 Release-Metadaten konnten nicht geladen werden.");

        var rootElement = root.RootElement;

        if (!rootElement.TryGetProperty(
            "releases",
            out var releases))
        {
            throw new InvalidOperationException(
                "Die Eigenschaft 'releases' wurde nicht gefunden.");
        }

        // Releases without "release-version" are skipped.
        foreach (var release in releases.EnumerateArray())
        {
            if (!release.TryGetProperty(
                "release-version",
                out var releaseVersion))
            {
                continue;
            }

            var releaseVersionValue =
                releaseVersion.GetString();

            if (!string.Equals(
                releaseVersionValue,
                version,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Any type other than Desktop selects the ASP.NET Core section.
            var sectionName =
                runtimeType == RuntimeType.Desktop
                    ? "windowsdesktop"
                    : "aspnetcore-runtime";

            if (!release.TryGetProperty(
                sectionName,
                out var section))
            {
                throw new InvalidOperationException(
                    $"Der Bereich '{sectionName}' wurde für " +
                    $".NET {version} nicht gefunden.");
            }

            if (!section.TryGetProperty(
                "files",
                out var files))
            {
                throw new InvalidOperationException(
                    $"Der Bereich '{sectionName}' enthält keine Dateien.");
            }

            // The first qualifying entry in array order wins.
            foreach (var file in files.EnumerateArray())
            {
                // Entries lacking rid, name or url are skipped; hash is optional.
                if (!file.TryGetProperty(
                    "rid",
                    out var rid)
                    || !file.TryGetProperty(
                    "name",
                    out var name)
                    || !file.TryGetProperty(
                    "url",
                    out var url))
                {
                    continue;
                }

                var ridValue =
                    rid.GetString();

                var nameValue =
                    name.GetString();

                var urlValue =
                    url.GetString();

                if (!string.Equals(
                    ridValue,
                    "win-x86",
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Filters out other win-x86 files, for example a name ending in ".zip".
                if (string.IsNullOrWhiteSpace(nameValue)
                    || !nameValue.EndsWith(
                        ".exe",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(urlValue))
                {
                    continue;
                }

                string? hash = null;

                if (file.TryGetProperty(
                    "hash",
                    out var hashElement))
                {
                    hash = hashElement.GetString();
                }

                Serilog.Log.Debug(
                    "Gefundener Installer: {Name}",
                    nameValue);

                // releaseVersionValue is non-null here because string.Equals only succeeded
                // against the non-null version.
                return new RuntimeDownload(
                    releaseVersionValue!,
                    urlValue,
                    hash);
            }

            // Once the matching release is found, no later release is searched. A missing
            // installer there throws instead of continuing.
            throw new InvalidOperationException(
                $"Kein Windows-x86 Installer für {runtimeType} " +
                $".NET {version} gefunden.");
        }

        // Reached only when no release carries the requested version.
        throw new InvalidOperationException(
            $"Die .NET-{version} Release wurde nicht gefunden.");
    }

    /// <summary>
    /// Returns true only if the download succeeds, the hash matches when one is given, the
    /// installer exits with 0 or 3010, and a fresh query shows at least latestVersion. The finally
    /// block removes the temporary file in every outcome.
    /// </summary>
    private static async Task<bool> InstallRuntimeAsync(
        RuntimeType runtimeType,
        string latestVersion,
        string runtimeName)
    {
        // A GUID in "N" format, 32 hex digits without hyphens, gives each run its own file name in
        // the temp folder.
        var installerPath =
            Path.Combine(
                Path.GetTempPath(),
                $"dotnet-{Guid.NewGuid():N}.exe");

        try
        {
            var runtime =
                await GetRuntimeDownloadAsync(
                    runtimeType,
                    latestVersion);

            Serilog.Log.Information(
                "Lade {RuntimeName} Version {Version} herunter.",
                runtimeName,
                runtime.Version);

            Serilog.Log.Debug(
                "Download-URL: {Url}",
                runtime.Url);

            // This client gets ten minutes for the installer download, against two minutes for the
            // metadata requests.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromMinutes(10);

            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
                "SetupHelper/1.0");

            using var response =
                await httpClient.GetAsync(runtime.Url);

            Serilog.Log.Debug(
                "HTTP Status: {StatusCode} {ReasonPhrase}",
                (int)response.StatusCode,
                response.ReasonPhrase);

            // The status is logged first so it is recorded even on failure. A non-success status
            // then throws HttpRequestException, handled as a download failure below.
            response.EnsureSuccessStatusCode();

            // The inner block disposes the file stream before hashing and running, so the
            // installer is no longer open for writing at that point.
            await using (var stream =
                await response.Content.ReadAsStreamAsync())
            {
                await using var fileStream =
                    File.Create(installerPath);

                await stream.CopyToAsync(fileStream);
            }

            // When the metadata gives no hash, the check is skipped and installation proceeds.
            if (!string.IsNullOrWhiteSpace(runtime.Hash))
            {
                if (!await VerifySha512Async(
                    installerPath,
                    runtime.Hash))
                {
                    Serilog.Log.Error(
                        "Die SHA-512-Prüfung des {RuntimeName} Installers ist fehlgeschlagen.",
                        runtimeName);

                    return false;
                }

                Serilog.Log.Debug(
                    "SHA-512-Prüfung erfolgreich.");
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/install /quiet /norestart",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);

            if (process is null)
            {
                Serilog.Log.Error(
                    "Der Installer für {RuntimeName} konnte nicht gestartet werden.",
                    runtimeName);

                return false;
            }

            await process.WaitForExitAsync();

            // 3010 is the Windows Installer code for success with a reboot required, so it counts
            // as success here.
            if (process.ExitCode != 0
                && process.ExitCode != 3010)
            {
                Serilog.Log.Error(
                    "Die Installation von {RuntimeName} ist fehlgeschlagen. ExitCode={ExitCode}",
                    runtimeName,
                    process.ExitCode);

                return false;
            }

            Serilog.Log.Information(
                "{RuntimeName} {Version} wurde erfolgreich installiert.",
                runtimeName,
                runtime.Version);

            // A zero exit code alone is not taken as proof. The host is queried again, and a
            // missing or older result returns false.
            var installedVersion =
                GetInstalledRuntimeVersion(
                    runtimeType == RuntimeType.Desktop
                        ? "Microsoft.WindowsDesktop.App"
                        : "Microsoft.AspNetCore.App");

            if (installedVersion is null)
            {
                Serilog.Log.Error(
                    "{RuntimeName} wurde installiert, konnte danach aber nicht gefunden werden.",
                    runtimeName);

                return false;
            }

            if (installedVersion < Version.Parse(latestVersion))
            {
                Serilog.Log.Error(
                    "{RuntimeName} ist nach der Installation weiterhin zu alt. Installiert={InstalledVersion}, benötigt={RequiredVersion}",
                    runtimeName,
                    installedVersion,
                    latestVersion);

                return false;
            }

            return true;
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestException from the metadata lookup or the download lands here. The
            // InvalidOperationExceptions thrown while searching the metadata fall through to the
            // general catch, which must come second.
            Serilog.Log.Error(
                ex,
                "{RuntimeName} konnte nicht heruntergeladen werden.",
                runtimeName);

            return false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(
                ex,
                "{RuntimeName} konnte nicht installiert werden.",
                runtimeName);

            return false;
        }
        finally
        {
            // Delete failures are only logged, so cleanup never changes the result or throws from
            // finally.
            try
            {
                if (File.Exists(installerPath))
                {
                    File.Delete(installerPath);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(
                    ex,
                    "Temporärer Installer konnte nicht gelöscht werden: {Path}",
                    installerPath);
            }
        }
    }

    /// <summary>
    /// Convert.ToHexString yields 128 uppercase hex characters, which are compared ignoring case,
    /// so a lowercase hex hash in the metadata matches. A hash in any other encoding, such as
    /// Base64, never matches.
    /// </summary>
    private static async Task<bool> VerifySha512Async(
        string filePath,
        string expectedHash)
    {
        await using var stream = File.OpenRead(filePath);

        var hash =
            await SHA512.HashDataAsync(stream);

        var hex =
            Convert.ToHexString(hash);

        return string.Equals(
            hex,
            expectedHash,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Desktop selects Microsoft.WindowsDesktop.App and the "windowsdesktop" section, and
    /// AspNetCore selects Microsoft.AspNetCore.App and "aspnetcore-runtime".
    /// </summary>
    private enum RuntimeType
    {
        Desktop = 0,
        AspNetCore = 1
    }
}
