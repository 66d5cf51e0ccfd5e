/*
 * Manages a per-user Windows installation: its uninstall entry under HKCU, its Start menu and
 * desktop shortcuts, its user data folder locations, other running copies of the executable, and
 * removal of installed files once the uninstaller has exited. A non-blank test environment
 * variable moves the uninstall key, default folder, shortcuts and user data folder to an isolated
 * variant, and the properties read it again on every access. Register writes the entry that
 * FindInstalled reads back and Unregister deletes. DeleteFolderAfterExit uses OwnedInstallation to
 * turn the manifest into validated absolute paths, then hands them to a detached PowerShell
 * process.
 */
using System.IO;
using Microsoft.Win32;

namespace SelbeNor.Shared;

/// <summary>Everything that identifies the per-user product.</summary>
internal static class InstallInfo {
    /// <summary>
    /// A non-blank SELBENOR_INSTALL_TEST_DIR switches to isolated mode, which redirects the
    /// uninstall key, the shortcuts and the user data folders away from the real per-user
    /// locations.
    /// </summary>
    private static bool IsIsolated => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SELBENOR_INSTALL_TEST_DIR"));
    /// <summary>
    /// Isolated mode uses a separate subkey name, so a test install never overwrites or deletes the
    /// normal uninstall entry.
    /// </summary>
    private static string UninstallKey => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + (IsIsolated ? "SelbeNor.LocalTest" : ProcessName);

    public const string AppName = "SELBENOR";
    public const string LegacyAppName = "SELBENOR";
    public const string Publisher = "SELVETIA";
    public const string ExeName = "SelbeNor.exe";
    public const string ProcessName = "SelbeNor";

    /// <summary>
    /// The environment variable's value is used whenever it is set; otherwise the folder is
    /// LocalApplicationData\Programs\AppName.
    /// </summary>
    public static string DefaultDirectory => Environment.GetEnvironmentVariable("SELBENOR_INSTALL_TEST_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);
    public static string StartMenuShortcut => Path.Combine(IsIsolated ? DefaultDirectory : Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
    public static string DesktopShortcut => Path.Combine(IsIsolated ? DefaultDirectory : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");

    /// <summary>
    /// Normal mode yields the roaming and local application data folders under both AppName and
    /// LegacyAppName; isolated mode yields only a test-profile folder inside the default directory.
    /// </summary>
    public static IEnumerable<string> UserDataDirectories {
        get {
            if (!IsIsolated) {
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LegacyAppName);
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LegacyAppName);
                yield break;
            }
            yield return Path.Combine(DefaultDirectory, "test-profile");
        }
    }

    public sealed record InstalledApp(string Directory, string Version);

    /// <summary>
    /// Returns null when the key is absent, InstallLocation is not a string, or the executable is
    /// no longer in that folder; a missing DisplayVersion becomes an empty string.
    /// </summary>
    public static InstalledApp? FindInstalled() {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        if (key?.GetValue("InstallLocation") is not string directory || !File.Exists(Path.Combine(directory, ExeName))) return null;
        return new InstalledApp(directory, key.GetValue("DisplayVersion") as string ?? "");
    }

    /// <summary>
    /// Creates or opens the uninstall key and overwrites each value, so calling it again updates an
    /// existing entry in place.
    /// </summary>
    public static void Register(string directory, string version, long sizeBytes) {
        var exe = Path.Combine(directory, ExeName);
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", AppName);
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", Publisher);
        key.SetValue("DisplayIcon", $"\"{exe}\",0");
        key.SetValue("InstallLocation", directory);
        // Both uninstall commands start the installed executable itself with --uninstall, and the
        // quiet form adds --silent.
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --silent");
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
        // EstimatedSize is in kilobytes, capped at int.MaxValue to fit a DWORD; for example
        // 5,242,880 bytes is stored as 5120.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeBytes / 1024), RegistryValueKind.DWord);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Deletes the whole key tree, and a key that is already gone raises no error.
    /// </summary>
    public static void Unregister() => Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

    /// <summary>
    /// Creates the shortcut's parent folder, then builds the shortcut through the WScript.Shell COM
    /// object by late binding; the finally block releases that COM object even when Save throws.
    /// </summary>
    public static void CreateShortcut(string shortcutPath, string target, string description) {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try {
            dynamic link = shell.CreateShortcut(shortcutPath);
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.IconLocation = target + ",0";
            link.Description = description;
            link.Save();
        } finally {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Deletes the current Start menu and desktop shortcuts, plus shortcuts under the legacy name
    /// in normal mode; an IO or access error on one path is ignored so the rest are still
    /// attempted.
    /// </summary>
    public static void DeleteShortcuts() {
        var paths = new List<string> { StartMenuShortcut, DesktopShortcut };
        if (!IsIsolated) {
            paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), LegacyAppName + ".lnk"));
            paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LegacyAppName + ".lnk"));
        }
        foreach (var path in paths) {
            try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Processes running from this exact installation folder.</summary>
    public static List<System.Diagnostics.Process> RunningInstances(string? directory) {
        var running = new List<System.Diagnostics.Process>();
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(ProcessName)) {
            try {
                // The calling process is skipped so an uninstaller started from the install folder
                // does not count itself.
                if (process.Id == Environment.ProcessId) continue;
                var path = process.MainModule?.FileName;
                // A null directory matches every other process with this name. Otherwise the
                // executable's folder must equal the full directory path without its trailing
                // separator, ignoring case: "C:\Apps\X\" matches a process running
                // C:\Apps\X\SelbeNor.exe.
                if (directory is null || (path is not null && string.Equals(Path.GetDirectoryName(path), Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)), StringComparison.OrdinalIgnoreCase)))
                    running.Add(process);
            } catch { }
        }
        // A process whose module path cannot be read is left out by the empty catch.
        return running;
    }

    /// <summary>
    /// Removes only the concrete files owned by the manifest after the uninstaller has exited.
    /// Never deletes arbitrary files or recursively deletes user/home data.
    /// </summary>
    public static void DeleteFolderAfterExit(string directory) {
        var root = Path.GetFullPath(directory);
        var files = OwnedInstallation.ReadFiles(root);
        // With no manifest, or an empty one, only the main executable is treated as owned.
        if (files.Count == 0) files = new[] { ExeName };
        // Each entry goes through SafePath, so an invalid entry throws here before anything is
        // scheduled; the manifest itself and a plugin cache file are added to the list.
        var ownedFullPaths = files.Select(f => OwnedInstallation.SafePath(root, f))
            .Append(OwnedInstallation.SafePath(root, OwnedInstallation.ManifestName))
            .Append(OwnedInstallation.SafePath(root, "libvlc/win-x64/plugins/plugins.dat"))
            .ToArray();
        // The process id lets the script wait until this process has exited and released its
        // files.
        var payloadJson = System.Text.Json.JsonSerializer.Serialize(new { root, files = ownedFullPaths, pid = Environment.ProcessId });
        var script = Path.Combine(Path.GetTempPath(), "selbenor-uninstall-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(script, payloadJson, System.Text.Encoding.UTF8);

        // Single quotes are doubled so the temp path survives inside a PowerShell single-quoted
        // literal.
        var escaped = "'" + script.Replace("'", "''") + "'";
        // The script deletes only files under the root prefix, then removes their folders longest
        // path first with a non-recursive delete, climbing through parents until a folder is not
        // empty or lies outside the root, and finally deletes its temp JSON.
        var command = "$ErrorActionPreference = 'Continue'; " +
            $"$data = Get-Content -LiteralPath {escaped} -Raw | ConvertFrom-Json; " +
            "Wait-Process -Id $data.pid -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 600; " +
            "$prefix = $data.root.TrimEnd('\\') + '\\'; " +
            "foreach ($file in $data.files) { if ([IO.Path]::GetFullPath($file).StartsWith($prefix, [StringComparison]::OrdinalIgnoreCase)) { Remove-Item -LiteralPath $file -Force -ErrorAction SilentlyContinue } }; " +
            "$dirs = @($data.files | ForEach-Object { [IO.Path]::GetDirectoryName($_) } | Sort-Object -Unique | Sort-Object Length -Descending); " +
            "foreach ($dir in $dirs) { while ($dir -and ($dir -eq $data.root -or $dir.StartsWith($prefix, [StringComparison]::OrdinalIgnoreCase))) { try { [IO.Directory]::Delete($dir, $false) } catch { break }; $dir = [IO.Path]::GetDirectoryName($dir) } }; " +
            $"Remove-Item -LiteralPath {escaped} -Force -ErrorAction SilentlyContinue";
        // EncodedCommand takes Base64 of UTF-16LE text, which avoids quoting the script on the
        // command line.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command));
        // The PowerShell process is started hidden and not waited on, so this process can exit
        // while it runs.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded) {
            CreateNoWindow = true, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        });
    }

    /// <summary>Best-effort size of the installed folder, in bytes.</summary>
    public static long DirectorySize(string directory) {
        // Sums every file in all subfolders; a missing folder or an IO or access error makes it
        // return 0.
        try {
            return new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }
}
