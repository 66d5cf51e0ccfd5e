/*
 * Checks OwnedInstallation's path rules, which keep setup and uninstall inside the install folder.
 * SafePath turns a manifest entry into a full path and throws InvalidDataException for anything
 * that escapes, whether by its text or through a symbolic link. The manifest round trip merges
 * duplicates into one entry each, reads a missing or null manifest as empty, and refuses the whole
 * list when any one entry is bad.
 */
using SelbeNor.Shared;
using Xunit;

namespace SelbeNor.Tests;

/// <summary>The path rules that keep setup and uninstall inside the install folder.</summary>
public sealed class AppRuleTests
{
    [Fact]
    public void OwnedPathsStayInsideTheFolder()
    {
        using var install = new TempDir();
        // A forward-slash entry is joined under the folder with the platform's separators.
        Assert.Equal(Path.Combine(install.Path, "libvlc", "a.dll"), OwnedInstallation.SafePath(install.Path, "libvlc/a.dll"));
        // The last case names a sibling folder whose name only begins with the install folder's
        // name, so sharing a text prefix with the folder is not enough to pass.
        foreach (var bad in new[] { "", " ", "/etc/passwd", "a:b", "../x", "x/../../y", "../" + Path.GetFileName(install.Path) + "2/x" })
            Assert.Throws<InvalidDataException>(() => OwnedInstallation.SafePath(install.Path, bad));

        using var outside = new TempDir();
        // The text of "link/file.txt" stays inside the folder, yet the directory link leads
        // outside, so it is refused.
        Directory.CreateSymbolicLink(install.File("link"), outside.Path);
        Assert.Throws<InvalidDataException>(() => OwnedInstallation.SafePath(install.Path, "link/file.txt"));
        File.WriteAllText(outside.File("target.txt"), "x");
        // A file link to a target outside is refused the same way.
        File.CreateSymbolicLink(install.File("file.lnk"), outside.File("target.txt"));
        Assert.Throws<InvalidDataException>(() => OwnedInstallation.SafePath(install.Path, "file.lnk"));
    }

    [Fact]
    public void TheManifestIsStableAndRefusedWholeOnOneBadEntry()
    {
        using var install = new TempDir();
        Assert.Empty(OwnedInstallation.ReadFiles(install.Path));
        // Entries that differ only in case or separator collapse to one, kept with forward
        // slashes.
        OwnedInstallation.WriteFiles(install.Path, ["b.dll", "lib\\a.dll", "B.DLL", "lib/a.dll"]);
        Assert.Equal(["b.dll", "lib/a.dll"], OwnedInstallation.ReadFiles(install.Path));
        // One escaping entry makes the whole write throw.
        Assert.Throws<InvalidDataException>(() => OwnedInstallation.WriteFiles(install.Path, ["ok.dll", "../bad.dll"]));
        File.WriteAllText(install.File(OwnedInstallation.ManifestName), "null");
        Assert.Empty(OwnedInstallation.ReadFiles(install.Path));
        // A drive-rooted entry makes reading throw instead of being skipped.
        File.WriteAllText(install.File(OwnedInstallation.ManifestName), """["ok.dll", "C:/Windows/x.dll"]""");
        Assert.Throws<InvalidDataException>(() => OwnedInstallation.ReadFiles(install.Path));
    }
}
