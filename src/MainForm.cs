/*
 * Builds one window that shows the game folder, the game executable for the current BattlEye
 * choice, the Steam and SteamCMD folders and the launcher version, then checks for a launcher
 * update once the form is shown. The update check stores what it fetched in remote, and
 * UpdateAsync reads it. UpdateAsync therefore runs only after remote is set, either at once for a
 * mandatory update or through the button the check enables. Exceptions from either step are shown
 * in the status label.
 */
using System.Configuration;

namespace ValneRel;

public class MainForm : Form
{
    private readonly string? gameDir = HelperMethods.FindConanExilesPath();
    private readonly Label exeLabel = new() { AutoSize = true };
    private readonly CheckBox battlEyeBox = new() { Text = "BattlEye", AutoSize = true };
    /// <summary>
    /// A maximum height of zero leaves the height free and caps the width at 560, so a long
    /// changelog wraps instead of widening the window.
    /// </summary>
    private readonly Label statusLabel = new() { AutoSize = true, MaximumSize = new System.Drawing.Size(560, 0) };
    private readonly ProgressBar progressBar = new() { Width = 540, Visible = false };
    private readonly Button updateButton = new() { Text = "Update", Enabled = false, AutoSize = true };
    /// <summary>
    /// Null until CheckForUpdateAsync finishes; the Update button is enabled only when remote holds
    /// a newer, non-mandatory version.
    /// </summary>
    private LauncherUpdater.RemoteVersionInfo? remote;

    public MainForm()
    {
        Text = "ValneRel";
        Width = 600;
        Height = 360;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10) };
        panel.Controls.Add(Line("Game folder: " + (gameDir ?? "not found")));
        panel.Controls.Add(exeLabel);
        panel.Controls.Add(Line("Game ready: " + (HelperMethods.IsGameReady(gameDir) ? "yes" : "no")));
        panel.Controls.Add(Line("Steam folder: " + (HelperMethods.GetSteamInstallPath() ?? "not found")));
        panel.Controls.Add(Line("SteamCMD: " + (HelperMethods.FindSteamCmdPath() ?? "not found")));
        panel.Controls.Add(Line("Launcher version: " + LauncherUpdater.GetLocalVersion()));
        panel.Controls.AddRange(new Control[] { battlEyeBox, statusLabel, progressBar, updateButton });
        Controls.Add(panel);

        // Filled once here; after that, each change to the checkbox resolves the executable again.
        ShowExecutable();
        battlEyeBox.CheckedChanged += (_, _) => ShowExecutable();
        updateButton.Click += async (_, _) => await UpdateAsync();
        // Shown fires after the window is first displayed, so the window is already visible during
        // the network check.
        Shown += async (_, _) => await CheckForUpdateAsync();
    }

    private static Label Line(string text) => new() { Text = text, AutoSize = true };

    private void ShowExecutable()
    {
        exeLabel.Text = "Game executable: " + (HelperMethods.FindGameExecutable(gameDir, battlEyeBox.Checked) ?? "not found");
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            statusLabel.Text = "Checking for updates...";
            // A missing VersionUrl setting becomes an empty string, and the first branch reports
            // that updates are not set up.
            remote = await LauncherUpdater.FetchRemoteAsync(ConfigurationManager.AppSettings["VersionUrl"] ?? "");
            if (remote == null)
                statusLabel.Text = "Updates are not set up (VersionUrl is empty).";
            else if (!LauncherUpdater.IsRemoteNewer(LauncherUpdater.GetLocalVersion(), remote.Version))
                statusLabel.Text = "The launcher is up to date.";
            else if (remote.Mandatory)
                await UpdateAsync();
            else
            {
                statusLabel.Text = "Version " + remote.Version + " is available.\n" + remote.Changelog;
                updateButton.Enabled = true;
            }
        }
        catch (Exception ex)
        {
            statusLabel.Text = "Update check failed: " + ex.Message;
        }
    }

    private async Task UpdateAsync()
    {
        // Disabled first so a second click cannot start another update while this one is awaited.
        updateButton.Enabled = false;
        try
        {
            // The application exits only when ApplyUpdateAsync returns true; on false the form
            // stays open with whatever status the updater wrote.
            if (await LauncherUpdater.ApplyUpdateAsync(remote!, statusLabel, progressBar))
                Application.Exit();
        }
        catch (Exception ex)
        {
            statusLabel.Text = "Update failed: " + ex.Message;
        }
    }
}
