/*
 * Owns the open fence windows and the AppState they edit, and keeps each BBoundryWindow paired
 * with the BBoundryData it shows in State.Fences. The constructor backs up and loads the state,
 * and OpenAll then spawns one window per stored fence. The create and remove methods change the
 * window list and State.Fences together. Window edits call SaveSoon, which restarts a 700 ms timer
 * so that a burst of changes becomes one write, while bulk actions call SaveNow to write at once.
 * A selection set limits the bulk actions to chosen windows; when the set is empty they fall back
 * to every window in _windows.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using BBoundry.Models;
using BBoundry.Views;

namespace BBoundry.Services;

public class BBoundryManager
{
    private readonly StorageService _storage;
    /// <summary>
    /// Holds each window opened by Spawn, in creation order; ArrangeAll lays windows out in this
    /// order when nothing is selected.
    /// </summary>
    private readonly List<BBoundryWindow> _windows = new();
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// RemoveFence and CloseAll drop windows from this set, so it never points at a window closed
    /// through the manager.
    /// </summary>
    private readonly HashSet<BBoundryWindow> _selected = new();
    /// <summary>
    /// Records whether ToggleHideAll last hid or showed the windows; Reload resets it because the
    /// new windows are shown by Spawn.
    /// </summary>
    private bool _hidden;

    public ItemMover Mover { get; }

    public AppState State { get; private set; }

    public bool Locked => State.Locked;

    public BBoundryManager(StorageService storage)
    {
        _storage = storage;
        Mover = new ItemMover(storage.DataDirectory);
        // The rotating backup runs before Load and before the save below, so the copy holds the
        // file exactly as it was on disk before this run.
        _storage.BackupRotating();
        State = _storage.Load();
        // A loaded state with QuickHideEnabled off is switched on and written back straight away,
        // not through the timer.
        if (!State.QuickHideEnabled)
        {
            State.QuickHideEnabled = true;
            _storage.Save(State);
        }
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        // The tick stops the timer first so it fires once per burst; for example, three SaveSoon
        // calls 200 ms apart give a single save 700 ms after the last call.
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            _storage.Save(State);
        };
    }

    public void OpenAll()
    {
        foreach (BBoundryData f in State.Fences)
        {
            Spawn(f);
        }
    }

    /// <summary>
    /// Adding the window to _windows is what lets OtherBounds, the hide toggle and the bulk actions
    /// reach it; the data is persisted only if the caller has also put it in State.Fences.
    /// </summary>
    private BBoundryWindow Spawn(BBoundryData data)
    {
        BBoundryWindow w = new(data, this);
        _windows.Add(w);
        w.Show();
        return w;
    }

    public void CreateFence()
    {
        // Cascades new fences so they do not stack exactly: each existing window adds 28, wrapping
        // at 200. With 3 windows the offset is 84 and the fence opens at 284,244; with 8 windows
        // it is 224 % 200 = 24.
        int offset = (_windows.Count * 28) % 200;
        BBoundryData data = new()
        {
            Title = "새 정리함",
            Left = 200 + offset,
            Top = 160 + offset,
            Width = 320,
            Height = 240
        };
        State.Fences.Add(data);
        Spawn(data).Activate();
        SaveSoon();
    }

    public void CreateFenceAt(double left, double top, double width, double height)
    {
        BBoundryData data = new()
        {
            Title = "새 정리함",
            Left = left,
            Top = top,
            Width = Math.Max(160, width),
            Height = Math.Max(120, height)
        };
        State.Fences.Add(data);
        Spawn(data).Activate();
        SaveSoon();
    }

    public void CreateFolderPortal(string folderPath)
    {
        // A blank or missing folder path returns quietly, and no fence is added.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return;
        }
        // Trailing separators are trimmed so the last folder name is read; if the name still comes
        // out empty, the title falls back to the full path.
        string name = new DirectoryInfo(folderPath.TrimEnd('\\', '/')).Name;
        int offset = (_windows.Count * 28) % 200;
        BBoundryData data = new()
        {
            Title = string.IsNullOrEmpty(name) ? folderPath : "📁 " + name,
            FolderPath = folderPath,
            Left = 220 + offset,
            Top = 180 + offset,
            Width = 340,
            Height = 280
        };
        State.Fences.Add(data);
        Spawn(data).Activate();
        SaveSoon();
    }

    /// <summary>
    /// The pair is removed from State.Fences, _windows and the selection before closing, so no
    /// later save, bulk action or move can reach the closed window.
    /// </summary>
    public void RemoveFence(BBoundryWindow win, BBoundryData data)
    {
        State.Fences.Remove(data);
        _windows.Remove(win);
        _selected.Remove(win);
        win.Close();
        SaveSoon();
    }

    /// <summary>
    /// Returns the bounds of every other visible window in the same units as Window.Left and Top,
    /// leaving out the given window.
    /// </summary>
    public List<(double left, double top, double width, double height)> OtherBounds(BBoundryWindow except)
    {
        List<(double, double, double, double)> list = new();
        foreach (BBoundryWindow w in _windows)
        {
            if (w != except && w.IsVisible)
            {
                list.Add((w.Left, w.Top, w.Width, w.Height));
            }
        }
        return list;
    }

    /// <summary>
    /// One shared flag drives all windows, so a window spawned while hidden is not passed through
    /// QuickHide until the next toggle.
    /// </summary>
    public void ToggleHideAll()
    {
        _hidden = !_hidden;
        foreach (BBoundryWindow w in _windows)
        {
            if (_hidden)
            {
                w.QuickHide();
            }
            else
            {
                w.QuickShow();
            }
        }
    }

    public bool IsHidden => _hidden;

    public int SelectedCount => _selected.Count;

    public bool IsSelected(BBoundryWindow w) => _selected.Contains(w);

    public void ToggleSelect(BBoundryWindow w)
    {
        // HashSet.Add returns false when the window is already present, so a second call removes
        // it; the window is then told its new state.
        if (!_selected.Add(w))
        {
            _selected.Remove(w);
        }
        w.SetSelected(_selected.Contains(w));
    }

    public void ClearSelection()
    {
        // The members are copied first so the set can be cleared, and each former member is then
        // unmarked.
        BBoundryWindow[] prev = _selected.ToArray();
        _selected.Clear();
        foreach (BBoundryWindow w in prev)
        {
            w.SetSelected(false);
        }
    }

    /// <summary>
    /// The window passed as except is left out, and every other selected window moves by the same
    /// dx and dy.
    /// </summary>
    public void MoveSelectedBy(double dx, double dy, BBoundryWindow except)
    {
        foreach (BBoundryWindow w in _selected)
        {
            if (w != except)
            {
                w.MoveBy(dx, dy);
            }
        }
        SaveSoon();
    }

    private List<BBoundryWindow> Targets()
    {
        // Returns a copy, so the selection applies when it is not empty and all windows otherwise,
        // and callers loop over a list that stays fixed while they work.
        return _selected.Count > 0 ? _selected.ToList() : _windows.ToList();
    }

    public void SetLocked(bool locked)
    {
        State.Locked = locked;
        foreach (BBoundryWindow w in _windows)
        {
            w.OnLockChanged();
        }
        SaveSoon();
    }

    public void SaveSoon()
    {
        // Stopping and then starting restarts the interval, so the save waits for 700 ms with no
        // further calls.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public bool SaveNow()
    {
        // Cancels any pending delayed save and writes at once, returning StorageService.Save's
        // success flag.
        _saveTimer.Stop();
        return _storage.Save(State);
    }

    public void ArrangeAll()
    {
        List<BBoundryWindow> items = Targets();
        if (items.Count == 0)
        {
            return;
        }
        // Windows are laid out in rows across the primary work area with a 12-unit margin. Each
        // position is written to both the window and its Data, so the save at the end holds the
        // new layout.
        Rect work = SystemParameters.WorkArea;
        List<(double W, double H)> sizes = items.Select(w => (w.Width, w.Height)).ToList();
        var pos = GeometryUtil.FlowLayout(sizes, work.Left, work.Top, work.Right, 12);
        for (int i = 0; i < items.Count; i++)
        {
            BBoundryWindow w = items[i];
            w.Left = pos[i].L;
            w.Top = pos[i].T;
            w.Data.Left = pos[i].L;
            w.Data.Top = pos[i].T;
        }
        SaveNow();
    }

    public void ApplyIconLevelAll(int level)
    {
        foreach (BBoundryWindow w in Targets())
        {
            w.SetIconLevel(level);
        }
        SaveNow();
    }

    public void ApplyOpacityLevelAll(int level)
    {
        foreach (BBoundryWindow w in Targets())
        {
            w.SetOpacityLevel(level);
        }
        SaveNow();
    }

    public void ApplyColorAll(string presetKey)
    {
        // The preset key is resolved once, and the same color string is stored on every target
        // before it redraws.
        string color = BBoundryWindow.ColorPreset(presetKey);
        foreach (BBoundryWindow w in Targets())
        {
            w.Data.Color = color;
            w.RefreshAll();
        }
        SaveNow();
    }

    public void CloseAll()
    {
        // Loops over a snapshot and clears the lists afterwards; State.Fences is left untouched,
        // so OpenAll can rebuild the same fences.
        foreach (BBoundryWindow w in _windows.ToArray())
        {
            w.Close();
        }
        _windows.Clear();
        _selected.Clear();
    }

    public bool BackupLayout()
    {
        // A failed save must not back up the older file as if it were the current layout.
        return SaveNow() && _storage.BackupLayout();
    }

    public bool RestoreLayout()
    {
        if (!_storage.RestoreLayout())
        {
            return false;
        }
        // StorageService.RestoreLayout only copies the file back, so Reload is what replaces State
        // and the open windows with the restored layout.
        Reload();
        return true;
    }

    public void Reload()
    {
        // The order matters: the old windows close first, then State is replaced, and only then
        // are windows spawned from the new State.Fences.
        CloseAll();
        State = _storage.Load();
        _hidden = false;
        OpenAll();
    }
}
