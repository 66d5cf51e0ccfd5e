using SelbeNor.Setup;
using SelbeNor.Shared;
using Xunit;

namespace SelbeNor.Tests;

/// <summary>The Windows app's setup, as far as it runs off Windows: the copy, the manifest of what it
/// owns, the removal of only that, and the setup's text.</summary>
public sealed class AppJobTests
{
    [Fact]
    public void InstallCopiesTheAppAndRecordsWhatItOwns()
    {
        using var download = new TempDir();
        using var install = new TempDir();
        File.WriteAllText(download.File(InstallInfo.ExeName), "exe");
        Directory.CreateDirectory(download.File("libvlc"));
        File.WriteAllText(download.File("libvlc/core.dll"), "library");
        File.WriteAllText(install.File("user-notes.txt"), "mine");

        SetupProgram.CopyApp(download.Path, install.Path);
        var owned = OwnedInstallation.ReadFiles(install.Path);
        Assert.Equal(["libvlc/core.dll", InstallInfo.ExeName], owned);
        Assert.Equal("library", File.ReadAllText(install.File("libvlc/core.dll")));
        Assert.Equal(7, InstallInfo.DirectorySize(install.File("libvlc")));
        Assert.Equal(0, InstallInfo.DirectorySize(download.File("missing")));
        // Run again from the installed copy, nothing is copied and the manifest stays the same.
        SetupProgram.CopyApp(install.Path, install.Path);
        Assert.Equal(owned, OwnedInstallation.ReadFiles(install.Path));
    }

    [Fact]
    public void UninstallDeletesOnlyOwnedFilesInsideTheFolder()
    {
        using var install = new TempDir();
        File.WriteAllText(install.File(InstallInfo.ExeName), "exe");
        File.WriteAllText(install.File("user-notes.txt"), "mine");
        OwnedInstallation.DeleteFiles(install.Path, [InstallInfo.ExeName]);
        Assert.Equal(["user-notes.txt"], Directory.GetFiles(install.Path).Select(Path.GetFileName));

        // A manifest that reaches outside the folder is refused before anything is removed.
        File.WriteAllText(install.File(OwnedInstallation.ManifestName), """["SelbeNor.exe", "../elsewhere/file.txt"]""");
        Assert.Throws<InvalidDataException>(() => InstallInfo.DeleteFolderAfterExit(install.Path));
        Assert.True(File.Exists(install.File("user-notes.txt")));
    }

    [Fact]
    public void SetupTextReadsInTheChosenLanguage()
    {
        // The machine's language is not Arabic here, so the English text is chosen.
        Assert.False(SetupText.Arabic);
        Assert.Equal("Removed", SetupText.T("Removed", "تمت الإزالة"));
        Assert.Equal("C:\\Apps", SetupText.Ltr("C:\\Apps"));
        Assert.Equal("1,234,567", SetupText.Number(1234567));
        Assert.Equal(["1.5 GB", "2.0 TB", "5 MB", "-1 MB"],
            new[] { 1610612736L, 2199023255552L, 5 * 1048576L, -1048576L }.Select(SetupText.Bytes));
    }
}
