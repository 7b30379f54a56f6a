/*
 * Locates the game's install folder, the Steam install folder and a steamcmd.exe by probing the
 * Windows registry, Steam's libraryfolders.vdf and fixed drive paths in turn. FindConanExilesPath
 * and FindSteamCmdPath both build on GetSteamInstallPath and GetSteamLibraryPaths. A game folder
 * only counts when IsValidGameDirectory finds one of the executables that FindGameExecutable looks
 * for. No state is kept between calls, so every call repeats the registry reads and disk checks,
 * and read errors just move the search on to the next source.
 */
namespace ValneRel;

public static class HelperMethods
{
    /// <summary>
    /// Appended to the per-app registry key paths that GetInstallPathFromRegistry opens under both
    /// hives.
    /// </summary>
    private const int ConanAppId = 440900;

    /// <summary>
    /// Returns the first folder that passes IsValidGameDirectory. The registry install location is
    /// tried first, then a common folder under each Steam library, then fixed drive guesses; the
    /// result is null when none holds a launch executable.
    /// </summary>
    public static string? FindConanExilesPath()
    {
        // GetInstallPathFromRegistry does not check the folder on disk, so the value is validated
        // here before it is returned.
        string? gameDir = GetInstallPathFromRegistry();
        if (!string.IsNullOrEmpty(gameDir) && IsValidGameDirectory(gameDir))
            return gameDir;

        // The Steam install folder is first in this list, so its own steamapps folder is probed
        // before any extra library.
        var libraryPaths = GetSteamLibraryPaths();
        foreach (string libPath in libraryPaths)
        {
            string candidate = Path.Combine(libPath, "steamapps", "common", "Conan Exiles");
            if (IsValidGameDirectory(candidate)) return candidate;
        }

        // Used only when neither the registry nor the library list yields a valid folder; each
        // entry still has to pass IsValidGameDirectory.
        string[] knownDirs =
        {
            @"C:\Program Files (x86)\Steam\steamapps\common\Conan Exiles",
            @"D:\Program Files (x86)\Steam\steamapps\common\Conan Exiles",
            @"E:\Program Files (x86)\Steam\steamapps\common\Conan Exiles",
            @"F:\Program Files (x86)\Steam\steamapps\common\Conan Exiles",
            @"C:\SteamLibrary\steamapps\common\Conan Exiles",
            @"D:\SteamLibrary\steamapps\common\Conan Exiles",
            @"E:\SteamLibrary\steamapps\common\Conan Exiles",
            @"F:\SteamLibrary\steamapps\common\Conan Exiles",
            @"G:\SteamLibrary\steamapps\common\Conan Exiles",
            @"C:\Games\Conan Exiles",
            @"D:\Games\Conan Exiles",
            @"E:\Games\Conan Exiles",
            @"F:\Games\Conan Exiles"
        };

        foreach (string candidate in knownDirs)
        {
            if (IsValidGameDirectory(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Reads InstallLocation from the current-user app key first, then from the 32-bit view of the
    /// machine key, skipping empty or non-string values. Any exception ends the lookup with null,
    /// even if the second key was not tried yet.
    /// </summary>
    private static string? GetInstallPathFromRegistry()
    {
        try
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Valve\Steam\Apps\" + ConanAppId))
            {
                if (key != null)
                {
                    object? location = key.GetValue("InstallLocation");
                    if (location is string path && !string.IsNullOrEmpty(path))
                        return path;
                }
            }

            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\WOW6432Node\Valve\Steam\Apps\" + ConanAppId))
            {
                if (key != null)
                {
                    object? location = key.GetValue("InstallLocation");
                    if (location is string path && !string.IsNullOrEmpty(path))
                        return path;
                }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Builds the list of library roots: the Steam install folder, then each existing folder named
    /// in libraryfolders.vdf, compared case-insensitively so no folder is added twice. Returns an
    /// empty list when no Steam install is found.
    /// </summary>
    private static List<string> GetSteamLibraryPaths()
    {
        var paths = new List<string>();
        string? steamInstallDir = GetSteamInstallPath();
        if (string.IsNullOrEmpty(steamInstallDir))
            return paths;

        paths.Add(steamInstallDir);

        string libraryFoldersPath = Path.Combine(steamInstallDir, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(libraryFoldersPath))
            return paths;

        // A read or regex failure keeps the paths collected before it, including the install
        // folder.
        try
        {
            string content = File.ReadAllText(libraryFoldersPath);
            // Matches a quoted "path" key followed by a quoted value, e.g. "path"
            // "D:\\SteamLibrary"; the doubled backslashes are collapsed below, giving
            // D:\SteamLibrary.
            var matches = System.Text.RegularExpressions.Regex.Matches(
                content, "\"path\"\\s+\"([^\"]+)\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                string path = m.Groups[1].Value.Replace(@"\\", @"\");
                if (Directory.Exists(path) &&
                    !paths.Contains(path, StringComparer.OrdinalIgnoreCase))
                    paths.Add(path);
            }

            // A second pass accepts any quoted numeric key with a quoted value, e.g. "1"
            // "E:\\Steam"; values that are not existing directories are dropped by the
            // Directory.Exists check.
            var simpleMatches = System.Text.RegularExpressions.Regex.Matches(
                content, "\"\\d+\"\\s+\"([^\"]+)\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (System.Text.RegularExpressions.Match m in simpleMatches)
            {
                string path = m.Groups[1].Value.Replace(@"\\", @"\");
                if (Directory.Exists(path) &&
                    !paths.Contains(path, StringComparer.OrdinalIgnoreCase))
                    paths.Add(path);
            }
        }
        catch { }

        return paths;
    }

    /// <summary>
    /// Tries the machine-wide InstallPath value, then the current user's SteamPath, then fixed
    /// folders. A registry value is returned only if its directory exists, and an exception in the
    /// registry part skips straight to the fixed list.
    /// </summary>
    public static string? GetSteamInstallPath()
    {
        try
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\WOW6432Node\Valve\Steam"))
            {
                if (key != null)
                {
                    object? path = key.GetValue("InstallPath");
                    if (path is string s && !string.IsNullOrEmpty(s) && Directory.Exists(s))
                        return s;
                }
            }

            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Valve\Steam"))
            {
                if (key != null)
                {
                    object? path = key.GetValue("SteamPath");
                    if (path is string s && !string.IsNullOrEmpty(s))
                    {
                        // SteamPath may hold forward slashes; they become backslashes before the
                        // existence check and in the returned path.
                        s = s.Replace('/', '\\');
                        if (Directory.Exists(s))
                            return s;
                    }
                }
            }
        }
        catch { }

        string[] knownPaths =
        {
            @"C:\Program Files (x86)\Steam",
            @"C:\Program Files\Steam",
            @"D:\Steam",
            @"E:\Steam",
            @"F:\Steam"
        };
        foreach (string p in knownPaths)
        {
            if (Directory.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// A folder is valid only if it exists and holds at least one executable that
    /// FindGameExecutable looks for.
    /// </summary>
    public static bool IsValidGameDirectory(string? gameDir)
    {
        if (string.IsNullOrEmpty(gameDir) || !Directory.Exists(gameDir))
            return false;
        return IsGameReady(gameDir);
    }

    /// <summary>
    /// Checks four known executables: three under ConanSandbox\Binaries\Win64 and one in the game
    /// root. The flag only changes the order: with useBattlEye the ConanSandbox_BE.exe file is
    /// tried first, and without it that file is the last fallback. Returns null for a missing
    /// folder or when none of the four exists.
    /// </summary>
    public static string? FindGameExecutable(string? gameDir, bool useBattlEye = false)
    {
        if (string.IsNullOrEmpty(gameDir) || !Directory.Exists(gameDir))
            return null;

        string shipDir = Path.Combine(gameDir, "ConanSandbox", "Binaries", "Win64");
        string beExe = Path.Combine(shipDir, "ConanSandbox_BE.exe");
        string shipExe = Path.Combine(shipDir, "ConanSandbox-Win64-Shipping.exe");
        string win64Exe = Path.Combine(shipDir, "ConanSandbox.exe");
        string rootExe = Path.Combine(gameDir, "ConanSandbox.exe");

        if (useBattlEye)
        {
            if (File.Exists(beExe)) return beExe;
            if (File.Exists(shipExe)) return shipExe;
            if (File.Exists(win64Exe)) return win64Exe;
            if (File.Exists(rootExe)) return rootExe;
            return null;
        }

        if (File.Exists(shipExe)) return shipExe;
        if (File.Exists(win64Exe)) return win64Exe;
        if (File.Exists(rootExe)) return rootExe;
        if (File.Exists(beExe)) return beExe;
        return null;
    }

    public static bool IsGameReady(string? gameDir)
    {
        return !string.IsNullOrEmpty(FindGameExecutable(gameDir, false)) ||
               !string.IsNullOrEmpty(FindGameExecutable(gameDir, true));
    }

    /// <summary>
    /// Gathers steamcmd.exe candidates in priority order: next to the application, fixed drive
    /// folders, inside the Steam install and each library, Program Files, then the user's profile,
    /// Desktop and Downloads. The first existing file wins; otherwise the result is null.
    /// </summary>
    public static string? FindSteamCmdPath()
    {
        var candidates = new List<string>();

        try
        {
            // If reading the base directory throws, the application-relative candidates are left
            // out and the search continues.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            candidates.Add(Path.Combine(baseDir, "steamcmd", "steamcmd.exe"));
            candidates.Add(Path.Combine(baseDir, "steamcmd.exe"));
        }
        catch { }

        candidates.Add(@"C:\steamcmd\steamcmd.exe");
        candidates.Add(@"D:\steamcmd\steamcmd.exe");
        candidates.Add(@"E:\steamcmd\steamcmd.exe");
        candidates.Add(@"F:\steamcmd\steamcmd.exe");
        candidates.Add(@"C:\SteamCMD\steamcmd.exe");
        candidates.Add(@"D:\SteamCMD\steamcmd.exe");

        string? steamDir = GetSteamInstallPath();
        if (!string.IsNullOrEmpty(steamDir))
        {
            candidates.Add(Path.Combine(steamDir, "steamcmd", "steamcmd.exe"));
            candidates.Add(Path.Combine(steamDir, "steamcmd.exe"));
        }

        foreach (string libPath in GetSteamLibraryPaths())
        {
            candidates.Add(Path.Combine(libPath, "steamcmd", "steamcmd.exe"));
            candidates.Add(Path.Combine(libPath, "steamcmd.exe"));
        }

        candidates.Add(@"C:\Program Files\steamcmd\steamcmd.exe");
        candidates.Add(@"C:\Program Files (x86)\steamcmd\steamcmd.exe");

        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(userProfile))
        {
            candidates.Add(Path.Combine(userProfile, "steamcmd", "steamcmd.exe"));
            candidates.Add(Path.Combine(userProfile, "Desktop", "steamcmd", "steamcmd.exe"));
            candidates.Add(Path.Combine(userProfile, "Downloads", "steamcmd", "steamcmd.exe"));
        }

        // Candidates that differ only in letter case, such as C:\SteamCMD and C:\steamcmd, are
        // probed once.
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }
}
