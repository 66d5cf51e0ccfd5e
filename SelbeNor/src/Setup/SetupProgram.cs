using System.IO;
using System.Windows;
using SelbeNor.Shared;

namespace SelbeNor.Setup;

/// <summary>
/// The app's start for setting up and removing it: no arguments installs the running copy for this
/// user; <c>--uninstall</c> (with <c>--silent</c> for a quiet one) removes it, as the uninstall
/// entry asks.
/// </summary>
internal static class SetupProgram
{
    [STAThread]
    public static int Main(string[] args)
    {
        var silent = args.Contains("--silent", StringComparer.OrdinalIgnoreCase);
        try
        {
            return args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase) ? Uninstall(silent) : Install(silent);
        }
        catch (Exception error)
        {
            Show(silent, SetupText.T("Setup could not finish: ", "تعذّر إكمال الإعداد: ") + SetupText.Ltr(error.Message), failed: true);
            return 1;
        }
    }

    private static int Install(bool silent)
    {
        var target = Path.GetFullPath(InstallInfo.DefaultDirectory);
        var version = typeof(SetupProgram).Assembly.GetName().Version?.ToString(3) ?? "";
        CopyApp(AppContext.BaseDirectory, target);
        var size = InstallInfo.DirectorySize(target);
        InstallInfo.Register(target, version, size);
        var exe = Path.Combine(target, InstallInfo.ExeName);
        InstallInfo.CreateShortcut(InstallInfo.StartMenuShortcut, exe, InstallInfo.AppName);
        InstallInfo.CreateShortcut(InstallInfo.DesktopShortcut, exe, InstallInfo.AppName);
        Show(silent, SetupText.T(
            $"{InstallInfo.AppName} {SetupText.Ltr(version)} is installed in {SetupText.Ltr(target)} ({SetupText.Bytes(size)}).",
            $"تم تثبيت {InstallInfo.AppName} {SetupText.Ltr(version)} في {SetupText.Ltr(target)} ({SetupText.Bytes(size)})."));
        return 0;
    }

    /// <summary>
    /// Copies the app's own folder into the install folder, unless it already runs from there, and
    /// writes the manifest of what it owns there.
    /// </summary>
    internal static void CopyApp(string source, string target)
    {
        source = Path.GetFullPath(source);
        var installed = Path.TrimEndingDirectorySeparator(source).Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase);
        // Run from the install folder, what it owns is what the manifest already says, never the
        // user's files that sit beside it.
        if (installed && OwnedInstallation.ReadFiles(target).Count > 0) return;
        var files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(source, file))
            .Where(file => !file.Equals(OwnedInstallation.ManifestName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        Directory.CreateDirectory(target);
        if (!installed)
        {
            foreach (var file in files)
            {
                var destination = OwnedInstallation.SafePath(target, file);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(Path.Combine(source, file), destination, overwrite: true);
            }
        }
        OwnedInstallation.WriteFiles(target, files);
    }

    private static int Uninstall(bool silent)
    {
        // Nothing registered is a repeated uninstall, which still succeeds.
        var installed = InstallInfo.FindInstalled();
        if (installed is not null)
        {
            var running = InstallInfo.RunningInstances(installed.Directory);
            if (running.Count > 0)
            {
                Show(silent, SetupText.T(
                    $"Close {InstallInfo.AppName} first: {SetupText.Number(running.Count)} running from {SetupText.Ltr(installed.Directory)}.",
                    $"أغلق {InstallInfo.AppName} أولًا: {SetupText.Number(running.Count)} قيد التشغيل من {SetupText.Ltr(installed.Directory)}."), failed: true);
                return 1;
            }
        }
        // The delayed delete is set up first, so that a refused one leaves the entry and the
        // shortcuts to remove the files by.
        if (installed is not null) InstallInfo.DeleteFolderAfterExit(installed.Directory);
        InstallInfo.DeleteShortcuts();
        InstallInfo.Unregister();
        Show(silent, SetupText.T($"{InstallInfo.AppName} was removed.", $"تمت إزالة {InstallInfo.AppName}."));
        return 0;
    }

    private static void Show(bool silent, string message, bool failed = false)
    {
        if (silent) return;
        MessageBox.Show(message, InstallInfo.AppName, MessageBoxButton.OK,
            failed ? MessageBoxImage.Warning : MessageBoxImage.Information, MessageBoxResult.OK,
            SetupText.Arabic ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None);
    }
}
