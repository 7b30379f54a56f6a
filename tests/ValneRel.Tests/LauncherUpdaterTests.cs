/*
 * Tests LauncherUpdater against a local HTTP server that serves byte arrays from the files
 * dictionary, keyed by URL path without the leading slash. The tests cover reading the local
 * version, parsing version.json with alternative key names, comparing versions, and the download,
 * checksum, unpack and batch-writing steps of ApplyUpdateAsync. Update runs create
 * ValneRel_Update_* folders in the temp directory. Each test records those folders before the
 * call, so it can find and delete the new ones afterwards.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ValneRel.Tests;

public class LauncherUpdaterTests : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, byte[]> files = new();
    private readonly string baseUrl;

    public LauncherUpdaterTests()
    {
        WindowsFormsSynchronizationContext.AutoInstall = false; // no message loop runs in tests to resume awaits on
        // Binding to port 0 lets the operating system choose a free port. The probe is then
        // stopped so HttpListener can use that port in its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            // For example, a request for /update.zip looks up "update.zip"; any path not in the
            // dictionary gets a 404.
            if (files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out byte[]? body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();

    private static string[] UpdateFolders() => Directory.GetDirectories(Path.GetTempPath(), "ValneRel_Update_*");

    private static byte[] Zip(string entryName)
    {
        using var memory = new MemoryStream();
        // The archive is disposed before ToArray so that its central directory is written to the
        // stream. Each package holds one entry containing the text "launcher".
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
            writer.Write("launcher");
        return memory.ToArray();
    }

    /// <summary>
    /// Returns uppercase hex without dashes.
    /// </summary>
    private static string Sha256(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

    [Fact]
    public void GetLocalVersion_IsAssemblyVersion()
    {
        // ToString(3) keeps major.minor.build, for example 1.2.3.
        Assert.Equal(typeof(LauncherUpdater).Assembly.GetName().Version!.ToString(3), LauncherUpdater.GetLocalVersion());
    }

    [Fact]
    public async Task FetchRemoteAsync_ReadsAliasKeys()
    {
        // Uses download, notes, required and hash instead of the property names; required as the
        // number 1 must read as Mandatory true.
        files["version.json"] = System.Text.Encoding.UTF8.GetBytes(
            "{\"version\":\"2.0.0\",\"download\":\"http://host/u.zip\",\"notes\":\"fixes\",\"required\":1,\"hash\":\"ab12\"}");

        var remote = await LauncherUpdater.FetchRemoteAsync(baseUrl + "version.json");

        Assert.Equal("2.0.0", remote!.Version);
        Assert.Equal("http://host/u.zip", remote.Url);
        Assert.Equal("fixes", remote.Changelog);
        Assert.True(remote.Mandatory);
        Assert.Equal("ab12", remote.Sha256);
        // A URL that is only whitespace yields null.
        Assert.Null(await LauncherUpdater.FetchRemoteAsync(" "));
    }

    /// <summary>
    /// Missing parts count as zero, so 1.0 is older than 1.0.1 and 1.0 equals 1.0.0. Suffixes after
    /// - or + do not raise a version, and an empty remote version is never newer.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "1.0.1", true)]
    [InlineData("1.2.0", "1.1.9", false)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("1.0", "1.0.1", true)]
    [InlineData("1.0.0", "1.0", false)]
    [InlineData("1.0.0", "1.0.0-beta", false)]
    [InlineData("1.0.0", "1.1.0+build5", true)]
    [InlineData("1.0.0", "", false)]
    public void IsRemoteNewer_ComparesNumericParts(string local, string remote, bool expected)
    {
        Assert.Equal(expected, LauncherUpdater.IsRemoteNewer(local, remote));
    }

    [Fact]
    public async Task ApplyUpdateAsync_DownloadsUnpacksAndWritesBatch()
    {
        // The executable sits inside a non-ASCII folder, so the batch must copy from that
        // subfolder of extract rather than from extract itself.
        byte[] zip = Zip("Обновление/ValneRel.exe");
        files["update.zip"] = zip;
        // The digest is lowercased while Sha256 returns uppercase, so passing this check shows the
        // comparison ignores hex case.
        var remote = new LauncherUpdater.RemoteVersionInfo { Version = "9.0.0", Url = baseUrl + "update.zip", Sha256 = Sha256(zip).ToLowerInvariant() };
        var label = new Label();
        var bar = new ProgressBar { Visible = false };
        string[] before = UpdateFolders();

        try { Assert.True(await LauncherUpdater.ApplyUpdateAsync(remote, label, bar)); }
        catch (Win32Exception) { } // no cmd host for the .bat outside Windows

        // Exactly one new update folder must exist, whether or not the batch could be started.
        string dir = Assert.Single(UpdateFolders().Except(before));
        try
        {
            Assert.True(bar.Visible);
            Assert.True(bar.Value >= 90);
            Assert.NotEqual("", label.Text);
            // Trailing separators are trimmed because the batch quotes the app folder without one.
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            Assert.Contains($"robocopy \"{Path.Combine(dir, "extract", "Обновление")}\" \"{appDir}\"",
                File.ReadAllText(Path.Combine(dir, "apply_update.bat")));
            Assert.Equal(".config", File.ReadAllText(Path.Combine(dir, "exclude.txt")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task ApplyUpdateAsync_RejectsBadPackages()
    {
        files["update.zip"] = Zip("readme.txt");
        var remote = new LauncherUpdater.RemoteVersionInfo { Url = baseUrl + "update.zip", Sha256 = "00" };
        string[] before = UpdateFolders();
        try
        {
            // The three calls show the order of the checks. A wrong checksum gives the checksum
            // error, even though the package also lacks ValneRel.exe. An empty Sha256 skips
            // verification and reaches the content check. An empty URL gets its own message.
            var error = await Assert.ThrowsAsync<Exception>(() => LauncherUpdater.ApplyUpdateAsync(remote, new Label(), new ProgressBar()));
            Assert.Equal("Update package checksum does not match version.json", error.Message);

            remote.Sha256 = "";
            error = await Assert.ThrowsAsync<Exception>(() => LauncherUpdater.ApplyUpdateAsync(remote, new Label(), new ProgressBar()));
            Assert.Equal("Update package does not contain ValneRel.exe", error.Message);

            remote.Url = "";
            error = await Assert.ThrowsAsync<Exception>(() => LauncherUpdater.ApplyUpdateAsync(remote, new Label(), new ProgressBar()));
            Assert.Equal("Update URL is empty in version.json", error.Message);
        }
        finally
        {
            // Any update folders the three calls created are removed, even if an assertion fails.
            foreach (string dir in UpdateFolders().Except(before)) Directory.Delete(dir, true);
        }
    }
}
