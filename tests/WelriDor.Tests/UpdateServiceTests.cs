/*
 * Exercises UpdateService's check, download, hash and install paths against a local HTTP server.
 * The constructor picks a free loopback port, starts an HttpListener on it, runs ServeAsync in the
 * background and points WELRIDOR_UPDATE_URL at its version.json. Dispose clears the variable and
 * closes the listener, which ends the serve loop. Publish fills _files with a manifest and an
 * installer, and tests then change _files or _truncated to simulate a missing manifest or an
 * interrupted download.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using WelriDor.Models;
using WelriDor.Services;
using WelriDor.Services.Security;
using Xunit;

namespace WelriDor.Tests;

/// <summary>UpdateService against a loopback update site that WELRIDOR_UPDATE_URL points at.</summary>
public sealed class UpdateServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Response bodies keyed by URL path without its leading slash; any other path gets 404.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();
    /// <summary>
    /// Paths whose responses announce twice their length and are then aborted partway.
    /// </summary>
    private readonly HashSet<string> _truncated = new();
    private readonly UpdateService _service = new(NullLogger<UpdateService>.Instance);
    private readonly string _baseUrl;

    public UpdateServiceTests()
    {
        // Binding port 0 lets the OS choose a free port; the probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // Not awaited: the loop serves requests for the test's lifetime and returns once the
        // listener is closed.
        _ = ServeAsync();
        Environment.SetEnvironmentVariable("WELRIDOR_UPDATE_URL", _baseUrl + "version.json");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WELRIDOR_UPDATE_URL", null);
        _listener.Close();
    }

    [Fact]
    public async Task ANewerVersionIsDownloadedIntoTheCacheAndVerified()
    {
        var installer = Encoding.UTF8.GetBytes("installeur 99");
        var name = Publish("99.0.0", installer);

        var update = await _service.CheckForUpdateAsync();

        Assert.NotNull(update);
        Assert.Equal("99.0.0", update.LatestVersion);
        // The cache path is asserted to be Root/updates plus the file name taken from downloadUrl.
        Assert.Equal(Path.Combine(AppDataPaths.Root, "updates", name), update.CachedInstallerPath);
        var path = await _service.DownloadAsync(update);
        Assert.Equal(update.CachedInstallerPath, path);
        Assert.Equal(installer, await File.ReadAllBytesAsync(path));
        // The manifest holds uppercase hex from Convert.ToHexString; the lowercased digest must be
        // accepted, and 64 zeros must be rejected.
        Assert.True(await _service.VerifyHashAsync(path, update.Sha256.ToLowerInvariant()));
        Assert.False(await _service.VerifyHashAsync(path, new string('0', 64)));

        // With the installer no longer served, the second download can only succeed from the file
        // already in the cache.
        _files.Remove(name);
        Assert.Equal(path, await _service.DownloadAsync(update));
    }

    [Fact]
    public async Task AnInterruptedDownloadGivesNoPathAndLeavesNoPartialFile()
    {
        var name = Publish("98.0.0", [1, 2, 3]);
        var update = (await _service.CheckForUpdateAsync())!;
        // Marked only after the check, so the manifest was served whole; the installer response
        // now promises 6 bytes, sends 3 and aborts.
        _truncated.Add(name);

        // A failed download gives an empty string, not null.
        Assert.Equal(string.Empty, await _service.DownloadAsync(update));
        Assert.False(File.Exists(update.CachedInstallerPath));
        Assert.False(File.Exists(update.CachedInstallerPath + ".part"));
    }

    [Fact]
    public async Task TheRunningVersionOrAnUnreachableManifestGivesNoUpdate()
    {
        // Publishing the assembly's own four-part version must give no update.
        Publish(typeof(UpdateService).Assembly.GetName().Version!.ToString(), [1]);
        Assert.Null(await _service.CheckForUpdateAsync());

        // Without version.json the server answers 404, which stands for an unreachable manifest.
        _files.Remove("version.json");
        Assert.Null(await _service.CheckForUpdateAsync());
    }

    [Fact]
    public async Task AMissingAlteredOrUnsignedInstallerIsNotStarted()
    {
        var exitRequested = false;
        // Records whether UpdateService asked the app to exit; it must stay false because no
        // installer may start.
        _service.CleanExitRequested = () => exitRequested = true;
        var altered = Path.GetTempFileName();
        await File.WriteAllBytesAsync(altered, [1, 2, 3]);

        Assert.Equal(UpdateInstallResult.MissingInstaller,
            await _service.InstallAndRestartAsync(Path.Combine(AppDataPaths.Root, "absent.exe")));
        Assert.Equal(UpdateInstallResult.HashInvalid,
            await _service.InstallAndRestartAsync(altered, new string('0', 64)));
        // The three-byte file has no Authenticode signature; the install below, without a hash, is
        // asserted to end in Failed.
        Assert.False(AuthenticodeVerifier.RequireSignedForUpdate(altered, null));
        Assert.Equal(UpdateInstallResult.Failed, await _service.InstallAndRestartAsync(altered));
        Assert.False(exitRequested);
    }

    /// <summary>
    /// Serves the installer under its setup file name and rewrites version.json with one entry
    /// whose downloadUrl points back at this server and whose sha256 is the uppercase hex digest.
    /// Returns the file name so tests can remove or truncate it.
    /// </summary>
    private string Publish(string version, byte[] installer)
    {
        var name = $"WelriDor-{version}-setup.exe";
        var sha = Convert.ToHexString(SHA256.HashData(installer));
        _files[name] = installer;
        // With $$ the interpolation holes are double braces, so the single JSON braces stay
        // literal.
        _files["version.json"] = Encoding.UTF8.GetBytes(
            $$"""{"product":"WelriDor","latest":"{{version}}","platform":"win-x64","versions":[{"version":"{{version}}","downloadUrl":"{{_baseUrl}}{{name}}","sha256":"{{sha}}","notes":"Corrections"}]}""");
        return name;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Throws once Dispose closes the listener, and the loop then returns.
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            // A request for /version.json becomes version.json, matching the _files keys.
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            if (_files.TryGetValue(path, out var body))
            {
                // A truncated path announces double its real length, for example 6 bytes for a
                // 3-byte body, so the client sees the connection drop before the body ends.
                context.Response.ContentLength64 = body.Length * (_truncated.Contains(path) ? 2 : 1);
                await context.Response.OutputStream.WriteAsync(body);
                if (_truncated.Contains(path))
                {
                    // Abort resets the connection instead of ending the response cleanly; continue
                    // skips Close on the already aborted response.
                    context.Response.Abort();
                    continue;
                }
            }
            else
            {
                // Unknown paths, such as a removed manifest or installer, get 404 with an empty
                // body.
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }
}
