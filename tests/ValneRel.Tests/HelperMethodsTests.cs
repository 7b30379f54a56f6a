/*
 * Tests HelperMethods against real values in the current user's registry and against a unique
 * temporary folder. Each test writes the Steam registry values and fake game files it needs, then
 * checks which paths the lookup methods return. The constructor and Dispose both clear the two
 * registry values and the folder. Each test therefore starts without leftovers from an earlier run
 * and leaves none behind.
 */
using Microsoft.Win32;

namespace ValneRel.Tests;

public class HelperMethodsTests : IDisposable
{
    private const string AppKey = @"Software\Valve\Steam\Apps\440900";
    private const string SteamKey = @"Software\Valve\Steam";
    private const string ShippingExe = "ConanSandbox/Binaries/Win64/ConanSandbox-Win64-Shipping.exe";
    /// <summary>
    /// A new GUID for each instance keeps the files of different tests apart.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "ValneRelTests_" + Guid.NewGuid().ToString("N"));

    public HelperMethodsTests() => Dispose();

    public void Dispose()
    {
        // The key is opened for writing; a missing key gives null and is skipped, and a missing
        // value is ignored because throwOnMissingValue is false.
        using (var key = Registry.CurrentUser.OpenSubKey(AppKey, true)) key?.DeleteValue("InstallLocation", false);
        using (var key = Registry.CurrentUser.OpenSubKey(SteamKey, true)) key?.DeleteValue("SteamPath", false);
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>
    /// Creates an empty file at root joined with the parts, creating the parent folders first, and
    /// returns its full path. For example, Touch("Game", ShippingExe) yields
    /// root/Game/ConanSandbox/Binaries/Win64/ConanSandbox-Win64-Shipping.exe.
    /// </summary>
    private string Touch(params string[] parts)
    {
        string path = Path.Combine(root, Path.Combine(parts));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    /// <summary>
    /// CreateSubKey opens the key if it exists and creates it otherwise, so no test has to prepare
    /// the key path.
    /// </summary>
    private static void SetRegistry(string keyPath, string name, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(keyPath);
        key.SetValue(name, value);
    }

    [Fact]
    public void FindConanExilesPath_UsesRegistryInstallLocation()
    {
        Touch("Game", ShippingExe);
        SetRegistry(AppKey, "InstallLocation", Path.Combine(root, "Game"));

        Assert.Equal(Path.Combine(root, "Game"), HelperMethods.FindConanExilesPath());
    }

    [Fact]
    public void FindConanExilesPath_SkipsRegistryFolderWithoutGameAndSearchesSteamLibraries()
    {
        // The registry points at a folder without the shipping executable, so the lookup must skip
        // it and use the library listed in libraryfolders.vdf under SteamPath.
        Directory.CreateDirectory(Path.Combine(root, "Empty"));
        SetRegistry(AppKey, "InstallLocation", Path.Combine(root, "Empty"));
        string library = Path.Combine(root, "Library");
        Touch("Library", "steamapps", "common", "Conan Exiles", ShippingExe);
        File.WriteAllText(Touch("Steam", "steamapps", "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
        SetRegistry(SteamKey, "SteamPath", Path.Combine(root, "Steam"));

        Assert.Equal(Path.Combine(library, "steamapps", "common", "Conan Exiles"), HelperMethods.FindConanExilesPath());
    }

    [Fact]
    public void SteamAndSteamCmd_AreFoundFromSteamPath()
    {
        Touch("Steam", "steamcmd", "steamcmd.exe");
        SetRegistry(SteamKey, "SteamPath", Path.Combine(root, "Steam"));
        // The expected path is compared in backslash form.
        string steam = Path.Combine(root, "Steam").Replace('/', '\\');

        Assert.Equal(steam, HelperMethods.GetSteamInstallPath());
        Assert.Equal(Path.Combine(steam, "steamcmd", "steamcmd.exe"), HelperMethods.FindSteamCmdPath());
    }

    [Fact]
    public void GameDirectoryCheck_NeedsAnExecutable()
    {
        string dir = Path.Combine(root, "Game");
        // A missing folder and an empty folder both fail; only once the shipping executable exists
        // is the folder valid and the game ready.
        Assert.False(HelperMethods.IsValidGameDirectory(dir));
        Directory.CreateDirectory(dir);
        Assert.False(HelperMethods.IsValidGameDirectory(dir));
        Assert.False(HelperMethods.IsGameReady(dir));

        Touch("Game", ShippingExe);
        Assert.True(HelperMethods.IsValidGameDirectory(dir));
        Assert.True(HelperMethods.IsGameReady(dir));
    }

    [Fact]
    public void FindGameExecutable_ChoosesByBattlEye()
    {
        string rootExe = Touch("Game", "ConanSandbox.exe");
        string dir = Path.Combine(root, "Game");
        // With only the root ConanSandbox.exe present, a BattlEye request still returns it. Once
        // both Win64 executables exist, the flag picks the _BE or the Shipping executable.
        Assert.Equal(rootExe, HelperMethods.FindGameExecutable(dir, true));

        string shipping = Touch("Game", ShippingExe);
        string battlEye = Touch("Game", "ConanSandbox", "Binaries", "Win64", "ConanSandbox_BE.exe");
        Assert.Equal(battlEye, HelperMethods.FindGameExecutable(dir, true));
        Assert.Equal(shipping, HelperMethods.FindGameExecutable(dir, false));
    }
}
