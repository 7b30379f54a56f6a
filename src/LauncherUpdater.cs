/*
 * Compares a remote version.json with the running assembly's version and installs a newer launcher
 * build. FetchRemoteAsync reads the JSON, IsRemoteNewer compares it with GetLocalVersion, and
 * ApplyUpdateAsync downloads, verifies and extracts the zip into a fresh temp folder, then starts
 * a generated batch file. The batch waits for this process to exit before copying files over the
 * application folder and relaunching ValneRel.exe, so the caller must let the process end.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValneRel;

// ============================================================================
// LauncherUpdater
//   Читает version.json и, если доступна новая версия, скачивает архив,
//   распаковывает во временную папку и запускает .bat для замены файлов
//   launcher-а и перезапуска.
// ============================================================================
public static class LauncherUpdater
{
    /// <summary>
    /// Shared by every request; its user agent is fixed from GetLocalVersion when the class
    /// initializes.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var c = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("ValneRel/" + GetLocalVersion());
        return c;
    }

    public static string GetLocalVersion()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            string? info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                int plus = info.IndexOf('+');
                if (plus > 0) info = info.Substring(0, plus);
                return info.Trim();
            }

            var v = asm.GetName().Version;
            if (v is not null) return $"{v.Major}.{v.Minor}.{v.Build}";
        }
        catch { }
        return "0.0.0";
    }

    public class RemoteVersionInfo
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Changelog { get; set; } = "";
        public bool Mandatory { get; set; }
        public string Sha256 { get; set; } = "";
        /// <summary>
        /// Defaults to true, which FetchRemoteAsync keeps when no password key is present.
        /// </summary>
        public bool PasswordRequired { get; set; } = true;
    }

    /// <summary>
    /// Returns null for a blank URL; network and JSON errors reach the caller. Each field tries
    /// several key spellings from left to right.
    /// </summary>
    public static async Task<RemoteVersionInfo?> FetchRemoteAsync(string versionJsonUrl)
    {
        if (string.IsNullOrWhiteSpace(versionJsonUrl)) return null;

        string json = await Http.GetStringAsync(versionJsonUrl.Trim());
        using JsonDocument doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        return new RemoteVersionInfo
        {
            Version = ReadString(root, "version", "Version"),
            Url = ReadString(root, "url", "Url", "download", "Download"),
            Changelog = ReadString(root, "changelog", "Changelog", "notes"),
            Mandatory = ReadBool(root, false, "mandatory", "Mandatory", "required"),
            Sha256 = ReadString(root, "sha256", "Sha256", "hash"),
            PasswordRequired = ReadBool(root, true, "password", "Password", "requirePassword", "RequirePassword")
        };
    }

    /// <summary>
    /// The first listed key holding a JSON string wins; keys with other value kinds are skipped,
    /// and no match gives an empty string.
    /// </summary>
    private static string ReadString(JsonElement root, params string[] names)
    {
        foreach (string name in names)
        {
            if (root.TryGetProperty(name, out JsonElement value) &&
                value.ValueKind == JsonValueKind.String)
            {
                return value.GetString() ?? "";
            }
        }

        return "";
    }

    /// <summary>
    /// Accepts JSON booleans, strings that bool.TryParse understands, and integers where non-zero
    /// means true. A key with any other value falls through to the next name, and defaultValue
    /// applies only when no key yields a result.
    /// </summary>
    private static bool ReadBool(JsonElement root, bool defaultValue, params string[] names)
    {
        foreach (string name in names)
        {
            if (!root.TryGetProperty(name, out JsonElement value)) continue;
            if (value.ValueKind == JsonValueKind.True) return true;
            if (value.ValueKind == JsonValueKind.False) return false;
            if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out bool parsed))
                return parsed;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int i))
                return i != 0;
        }

        return defaultValue;
    }

    /// <summary>
    /// Compares numeric parts from left to right, padding the shorter version with zeros. For
    /// example, "1.2" against "1.2.1" reaches 0&lt;1 and returns true, and "1.10" beats "1.9"
    /// because 10&gt;9. Equal parts such as "1.2" and "1.2.0" give false.
    /// </summary>
    public static bool IsRemoteNewer(string local, string remote)
    {
        if (string.IsNullOrWhiteSpace(remote)) return false;
        local = (local ?? "0").Trim();
        remote = remote.Trim();
        if (string.Equals(local, remote, StringComparison.OrdinalIgnoreCase)) return false;

        try
        {
            int[] lp = ParseParts(local);
            int[] rp = ParseParts(remote);
            int n = Math.Max(lp.Length, rp.Length);
            for (int i = 0; i < n; i++)
            {
                int l = i < lp.Length ? lp[i] : 0;
                int r = i < rp.Length ? rp[i] : 0;
                if (r > l) return true;
                if (r < l) return false;
            }
        }
        catch
        {
            return !string.Equals(local, remote, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Drops any suffix after '-' or '+' and reads the first run of digits in each part, so
    /// "v2.3-beta" gives [2, 3]; a part without digits becomes 0.
    /// </summary>
    private static int[] ParseParts(string v)
    {
        string[] split = v.Split(new[] { '-', '+' })[0].Split('.');
        var result = new int[split.Length];
        for (int i = 0; i < split.Length; i++)
        {
            int.TryParse(Regex.Match(split[i], @"\d+").Value, out result[i]);
        }
        return result;
    }

    /// <summary>
    /// Throws on an empty URL, an HTTP failure, a hash mismatch or a missing ValneRel.exe, all
    /// before the application folder is touched. Returns true as soon as the batch starts.
    /// </summary>
    public static async Task<bool> ApplyUpdateAsync(RemoteVersionInfo remote, Label statusLabel, ProgressBar progressBar)
    {
        if (remote == null || string.IsNullOrWhiteSpace(remote.Url))
            throw new Exception("Update URL is empty in version.json");

        string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        string tempRoot = Path.Combine(Path.GetTempPath(), "ValneRel_Update_" + Guid.NewGuid().ToString("N"));
        string zipPath = Path.Combine(tempRoot, "update.zip");
        string extractDir = Path.Combine(tempRoot, "extract");

        Directory.CreateDirectory(tempRoot);
        Directory.CreateDirectory(extractDir);

        SetUi(statusLabel, progressBar, "Downloading launcher " + remote.Version + "...", 5);
        using (HttpResponseMessage response = await Http.GetAsync(remote.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            using (var input = await response.Content.ReadAsStreamAsync())
            using (var output = File.Create(zipPath))
            {
                byte[] buffer = new byte[81920];
                long readTotal = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read);
                    readTotal += read;
                    if (total.HasValue && total.Value > 0)
                    {
                        // The download fills 5–75% of the bar: 30 MB of a 60 MB body gives 5 + 70
                        // × 0.5 = 40. Without a Content-Length the bar stays at 5.
                        int pct = (int)(5 + (70.0 * readTotal / total.Value));
                        SetUi(statusLabel, progressBar, $"Downloading launcher {remote.Version}... {pct}%", pct);
                    }
                }
            }
        }

        // Verified only when version.json supplies a hash; the hex digests are compared ignoring
        // case.
        if (!string.IsNullOrWhiteSpace(remote.Sha256))
        {
            string actualHash;
            using (var hashStream = File.OpenRead(zipPath))
                actualHash = BitConverter.ToString(SHA256.Create().ComputeHash(hashStream)).Replace("-", "");
            if (!string.Equals(actualHash, remote.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new Exception("Update package checksum does not match version.json");
        }

        SetUi(statusLabel, progressBar, "Extracting update...", 80);
        ZipFile.ExtractToDirectory(zipPath, extractDir);

        // A single top-level folder in the archive is unwrapped.
        string sourceRoot = extractDir;
        string[] children = Directory.GetFileSystemEntries(extractDir);
        if (children.Length == 1 && Directory.Exists(children[0]))
            sourceRoot = children[0];

        // Whichever folder holds ValneRel.exe becomes the copy source.
        string? launcherExe = FindFileRecursive(sourceRoot, "ValneRel.exe");
        if (launcherExe == null)
            throw new Exception("Update package does not contain ValneRel.exe");

        string sourceDir = Path.GetDirectoryName(launcherExe) ?? sourceRoot;

        SetUi(statusLabel, progressBar, "Preparing installer...", 90);
        string batPath = Path.Combine(tempRoot, "apply_update.bat");
        string script = BuildUpdateBatch(Process.GetCurrentProcess().Id, sourceDir, appDir, Path.Combine(appDir, "ValneRel.exe"));
        // Written without a byte order mark, because cmd would read the mark as part of the first
        // command.
        File.WriteAllText(batPath, script, new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(tempRoot, "exclude.txt"), ".config", Encoding.ASCII);

        // The working directory must stay tempRoot because the batch names exclude.txt relatively;
        // that file supplies the xcopy fallback's .config exclusion.
        Process.Start(new ProcessStartInfo
        {
            FileName = batPath,
            WorkingDirectory = tempRoot,
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });

        SetUi(statusLabel, progressBar, "Restarting...", 100);
        return true;
    }

    private static string? FindFileRecursive(string root, string fileName)
    {
        string[] found = Directory.GetFiles(root, fileName, SearchOption.AllDirectories);
        foreach (string path in found)
            return path;
        return null;
    }

    private static string BuildUpdateBatch(int pid, string sourceDir, string targetDir, string exePath)
    {
        // Trailing backslashes are removed so a quoted argument never ends in \", which would
        // escape the closing quote.
        string source = sourceDir.TrimEnd('\\');
        string target = targetDir.TrimEnd('\\');

        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine("setlocal");
        // find succeeds while the id is still listed, so the loop polls each second until the
        // process is gone.
        sb.AppendLine(":waitloop");
        sb.AppendLine($"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul");
        sb.AppendLine("if not errorlevel 1 (");
        sb.AppendLine("  timeout /t 1 /nobreak >nul");
        sb.AppendLine("  goto waitloop");
        sb.AppendLine(")");
        sb.AppendLine("timeout /t 1 /nobreak >nul");
        // /IS and /IT overwrite even files that robocopy deems unchanged, and /XF keeps existing
        // .config files. Exit codes of 8 or more mean failure, and only then does xcopy retry the
        // copy.
        sb.AppendLine($"robocopy \"{source}\" \"{target}\" /E /IS /IT /R:2 /W:1 /XF *.config App.config >nul");
        sb.AppendLine("if errorlevel 8 (");
        sb.AppendLine($"  xcopy \"{source}\\*\" \"{target}\\\" /E /Y /Q /EXCLUDE:exclude.txt >nul 2>&1");
        sb.AppendLine(")");
        sb.AppendLine($"start \"\" \"{exePath}\"");
        sb.AppendLine("endlocal");
        sb.AppendLine("exit");
        return sb.ToString();
    }

    /// <summary>
    /// Runs the update on the label's UI thread through a blocking Invoke when needed; with a null
    /// label it runs on the calling thread.
    /// </summary>
    private static void SetUi(Label? status, ProgressBar? bar, string text, int value)
    {
        if (status != null && status.InvokeRequired)
        {
            status.Invoke(new Action(() => ApplyUi(status, bar, text, value)));
            return;
        }
        ApplyUi(status, bar, text, value);
    }

    private static void ApplyUi(Label? status, ProgressBar? bar, string text, int value)
    {
        if (status != null && !status.IsDisposed)
        {
            status.Text = text;
            status.ForeColor = System.Drawing.Color.FromArgb(120, 180, 255);
        }
        if (bar != null && !bar.IsDisposed)
        {
            bar.Visible = true;
            // Clamped to 0–100.
            if (value < 0) value = 0;
            if (value > 100) value = 100;
            bar.Value = value;
        }
    }
}
