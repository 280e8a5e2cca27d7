using BBoundry.Services;
using Xunit;

namespace BBoundry.Tests;

/// <summary>The user's desktop is pointed at a temporary folder (HOME on Linux).</summary>
public class ItemMoverTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "bb-mover-" + Guid.NewGuid().ToString("N"));
    private readonly string _desktop;
    private readonly string _data;
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ItemMoverTests()
    {
        // Both variables are redirected before the desktop is looked up, so DesktopDirectory
        // resolves under the temp root. The assert stops the test if it does not.
        Environment.SetEnvironmentVariable("HOME", _root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, ".config"));
        Directory.CreateDirectory(Path.Combine(_root, "Desktop"));
        _desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Assert.Equal(Path.Combine(_root, "Desktop"), _desktop);
        _data = Path.Combine(_root, "data");
    }

    public void Dispose()
    {
        // Environment variables are process-wide, so the old values go back before the root is
        // deleted.
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdg);
        Directory.Delete(_root, true);
    }

    private string DesktopFile(string name)
    {
        string path = Path.Combine(_desktop, name);
        File.WriteAllText(path, name);
        return path;
    }

    [Fact]
    public void DesktopFileMovesIntoTheFenceStoreAndBack()
    {
        var mover = new ItemMover(_data);
        string source = DesktopFile("memo.txt");

        var (newPath, original) = mover.PlaceIntoFence(source, "fence1");

        Assert.Equal(Path.Combine(_data, "store", "fence1", "memo.txt"), newPath);
        Assert.Equal(source, original);
        Assert.False(File.Exists(source));
        Assert.True(mover.RestoreFromFence(newPath, original));
        Assert.Equal("memo.txt", File.ReadAllText(source));
        Assert.False(File.Exists(newPath));
    }

    [Fact]
    public void TakenNameGetsANumber()
    {
        var mover = new ItemMover(_data);
        var (first, _) = mover.PlaceIntoFence(DesktopFile("a.txt"), "f");
        // The store already holds a.txt for this fence, so the second copy is numbered before its
        // extension.
        var (second, _) = mover.PlaceIntoFence(DesktopFile("a.txt"), "f");

        Assert.Equal("a.txt", Path.GetFileName(first));
        Assert.Equal("a (1).txt", Path.GetFileName(second));
    }

    [Fact]
    public void FolderOnTheDesktopMovesToo()
    {
        var mover = new ItemMover(_data);
        string folder = Path.Combine(_desktop, "photos");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "p.jpg"), "x");

        // The path ends in a separator, and the original is returned exactly as given.
        var (newPath, original) = mover.PlaceIntoFence(folder + Path.DirectorySeparatorChar, "f");

        Assert.Equal(folder + Path.DirectorySeparatorChar, original);
        Assert.True(File.Exists(Path.Combine(newPath, "p.jpg")));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void FileElsewhereIsOnlyLinked()
    {
        var mover = new ItemMover(_data);
        string other = Path.Combine(_root, "docs", "report.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(other)!);
        File.WriteAllText(other, "r");

        var (newPath, original) = mover.PlaceIntoFence(other, "f");

        // A file outside the desktop stays where it is. The path comes back unchanged, there is no
        // original, and restoring it does nothing.
        Assert.Equal((other, string.Empty), (newPath, original));
        Assert.True(File.Exists(other));
        Assert.False(mover.RestoreFromFence(newPath, original));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void ItemGoesToTheDesktopWhenItsFolderIsGone()
    {
        var mover = new ItemMover(_data);
        var (newPath, _) = mover.PlaceIntoFence(DesktopFile("note.txt"), "f");
        File.WriteAllText(Path.Combine(_desktop, "note.txt"), "already here");

        // The original folder no longer exists, so the item lands on the desktop, numbered because
        // note.txt is already taken there.
        Assert.True(mover.RestoreFromFence(newPath, Path.Combine(_root, "gone", "note.txt")));

        Assert.Equal("note.txt", File.ReadAllText(Path.Combine(_desktop, "note (1).txt")));
        Assert.Equal("already here", File.ReadAllText(Path.Combine(_desktop, "note.txt")));
    }
}
