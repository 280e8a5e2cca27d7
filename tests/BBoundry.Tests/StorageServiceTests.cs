using BBoundry.Models;
using BBoundry.Services;
using Xunit;

namespace BBoundry.Tests;

public class StorageServiceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bb-storage-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, true);

    private static AppState TwoFences()
    {
        // Non-ASCII titles and backslash paths check that text survives the round trip unchanged.
        var state = new AppState { Locked = true, DesktopMenuInstalled = true };
        state.Fences.Add(new BBoundryData
        {
            Title = "문서", Left = 10, Top = 20, Width = 300, Height = 200, IconSize = 48, RolledUp = true,
            Items = { new BBoundryItem { Name = "a", Path = @"C:\store\a.txt", OriginalPath = @"C:\Desktop\a.txt" } }
        });
        state.Fences.Add(new BBoundryData { Title = "📁 work", FolderPath = @"D:\work", ShowBorder = true });
        return state;
    }

    [Fact]
    public void SavedLayoutLoadsBackWhole()
    {
        var storage = new StorageService(_dir);
        AppState saved = TwoFences();
        storage.Save(saved);

        AppState loaded = new StorageService(_dir).Load();

        Assert.True(loaded.Locked);
        Assert.True(loaded.DesktopMenuInstalled);
        Assert.Equal(2, loaded.Fences.Count);
        BBoundryData first = loaded.Fences[0];
        // The Id is kept through save and load, and each new fence gets its own.
        Assert.Equal((saved.Fences[0].Id, "문서", 10.0, 20.0, 300.0, 200.0, 48.0, true),
            (first.Id, first.Title, first.Left, first.Top, first.Width, first.Height, first.IconSize, first.RolledUp));
        BBoundryItem item = Assert.Single(first.Items);
        Assert.Equal(("a", @"C:\store\a.txt", @"C:\Desktop\a.txt"), (item.Name, item.Path, item.OriginalPath));
        Assert.Equal(@"D:\work", loaded.Fences[1].FolderPath);
        Assert.True(loaded.Fences[1].ShowBorder);
        Assert.NotEqual(loaded.Fences[0].Id, loaded.Fences[1].Id);
    }

    [Fact]
    public void FirstRunGivesOneDefaultFence()
    {
        // Nothing has been saved in this folder, so Load builds the first-run state.
        AppState state = new StorageService(_dir).Load();

        BBoundryData fence = Assert.Single(state.Fences);
        Assert.Equal("내 정리함", fence.Title);
        Assert.True(state.QuickHideEnabled);
        Assert.Null(fence.FolderPath);
        // a new fence starts with the settings dialog's reset values
        Assert.Equal(("#202830", 0.9, 16.0, true, true, false),
            (fence.Color, fence.Opacity, fence.IconSize, fence.ShowTitleBar, fence.ShowLabels, fence.ShowBorder));
    }

    [Fact]
    public void UnreadableFileIsKeptAsCorruptAndDefaultIsUsed()
    {
        var storage = new StorageService(_dir);
        File.WriteAllText(storage.DataFile, "{ not json");

        AppState state = storage.Load();

        Assert.Equal("내 정리함", Assert.Single(state.Fences).Title);
        // The unreadable text is kept beside the data file under .corrupt rather than lost.
        Assert.Equal("{ not json", File.ReadAllText(storage.DataFile + ".corrupt"));
    }

    [Fact]
    public void RotatingBackupsKeepTheNewestFive()
    {
        var storage = new StorageService(_dir);
        string backups = Path.Combine(_dir, "backups");
        Directory.CreateDirectory(backups);
        // Six old backups plus the one made below make seven. Keeping five drops 20200101 and
        // 20200102, so 20200103 sorts first.
        for (int i = 1; i <= 6; i++)
        {
            File.WriteAllText(Path.Combine(backups, $"fences-2020010{i}-000000.json"), "{}");
        }
        storage.Save(TwoFences());

        storage.BackupRotating();

        // The fixed-width stamp makes name order the same as date order.
        string[] kept = Directory.GetFiles(backups).Select(Path.GetFileName).Order().ToArray()!;
        Assert.Equal(5, kept.Length);
        Assert.Equal("fences-20200103-000000.json", kept[0]);
        Assert.Contains(kept, n => n.StartsWith($"fences-{DateTime.Now:yyyy}"));
    }

    [Fact]
    public void RestoreLayoutBringsBackTheBackedUpLayout()
    {
        var storage = new StorageService(_dir);
        // With no backup yet, there is nothing to restore.
        Assert.False(storage.RestoreLayout());

        storage.Save(TwoFences());
        Assert.True(storage.BackupLayout());
        // An empty state overwrites the saved one so that the restore can be seen.
        storage.Save(new AppState());
        Assert.True(storage.RestoreLayout());

        Assert.Equal(2, storage.Load().Fences.Count);
    }
}
