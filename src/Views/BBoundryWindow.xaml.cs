/*
 * Runs one fence: a desktop-layer window that either lists items dropped into it (kept in the
 * BBoundryData model) or, when FolderPath is set, mirrors that folder live. The constructor copies
 * geometry and settings from the model. Each user action (title-bar drag, border resize, roll-up,
 * menu choice) updates both the window and the model and then calls the manager's SaveSoon. A
 * message hook and a shared static timer keep every registered fence at the bottom of the z-order
 * and re-show it after outside hides, unless the user hid it. UpdateChrome recomputes all
 * background, border and shadow state from a few hover, drag, resize, selection and border flags.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BBoundry.Interop;
using BBoundry.Models;
using BBoundry.Services;
namespace BBoundry.Views;
/// <summary>One fence window, pinned to the desktop layer.</summary>
public partial class BBoundryWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Model shared with the manager; every persisted change is written here before SaveSoon is
    /// called.
    /// </summary>
    private readonly BBoundryData _data;
    private readonly BBoundryManager _manager;
    /// <summary>
    /// Bound to ItemsHost. For normal fences it matches _data.Items one to one; for portals it is
    /// rebuilt from disk and _data.Items is not touched.
    /// </summary>
    private readonly ObservableCollection<BBoundryItemVM> _items = new();
    private const double TitleBarHeight = 30;
    private const double ChromeHeight = 2; // content top/bottom margins
    /// <summary>
    /// Drag state: the screen point and window origin captured on press. Each move is computed from
    /// these rather than from the current Left/Top, so a snapped position does not feed into the
    /// next move.
    /// </summary>
    private bool _dragging;
    private Point _dragStartScreen;
    private double _dragStartLeft, _dragStartTop;
    /// <summary>
    /// Stays null until SetupWatcher succeeds; it is disposed on close and on reconnect.
    /// </summary>
    private FileSystemWatcher? _watcher;
    // ---- bottom pinning guard ----
    private bool _allowHide;   // external hide is allowed only while the user did one
    /// <summary>
    /// Static list shared by all fence windows, so one timer serves every fence.
    /// </summary>
    private static readonly List<BBoundryWindow> _guarded = new();
    private static DispatcherTimer? _guardTimer;
    /// <summary>
    /// Set only by QuickHide and cleared by QuickShow; while set, GuardTick leaves the window
    /// alone.
    /// </summary>
    private bool _userHidden;
    public BBoundryWindow(BBoundryData data, BBoundryManager manager)
    {
        _data = data;
        _manager = manager;
        // Named elements exist only after InitializeComponent, so it must run before anything
        // touches TitleText, ItemsHost or the chrome.
        InitializeComponent();
        DataContext = this;
        ItemsHost.ItemsSource = _items;
        Left = _data.Left;
        Top = _data.Top;
        Width = _data.Width;
        // A rolled-up fence starts at its collapsed height, while _data.Height keeps the full
        // height for when it unrolls.
        Height = _data.RolledUp ? RolledHeight : _data.Height;
        // Runs after all four geometry values are set, because the on-screen check reads Left,
        // Top, Width and Height.
        EnsureOnScreen();
        TitleText.Text = _data.Title;
        LoadItems();
        ApplyLook();
        ApplyBorder();
        ApplyTitleBarVisibility();
        // initial:true stops ApplyRollUp from overwriting the height already chosen above.
        ApplyRollUp(initial: true);
        UpdateEmptyHint();
    }
    /// <summary>
    /// With the title bar shown: 30 + 2 = 32; with it hidden: 8 + 2 = 10.
    /// </summary>
    private double RolledHeight => (_data.ShowTitleBar ? TitleBarHeight : 8) + ChromeHeight;

    // ---------- view settings (icon size / label visibility) ----------
    public double IconSize => _data.IconSize;
    /// <summary>Icon + two-line label: icon + 28, minimum 56.</summary>
    public double TileWidth => _data.ShowLabels ? Math.Max(_data.IconSize + 28, 56) : _data.IconSize + 14;
    public bool ShowLabels => _data.ShowLabels;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// IconSize, TileWidth and ShowLabels read straight from _data, so bindings refresh only when
    /// this raises their names after the model changes.
    /// </summary>
    private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    /// <summary>
    /// Re-applies every model-driven visual (title, colors, border, title bar, tile size, labels,
    /// empty hint), then schedules a save.
    /// </summary>
    public void RefreshAll()
    {
        TitleText.Text = _data.Title;
        ApplyLook();
        ApplyBorder();
        ApplyTitleBarVisibility();
        Raise(nameof(IconSize));
        Raise(nameof(TileWidth));
        Raise(nameof(ShowLabels));
        UpdateEmptyHint();
        _manager.SaveSoon();
    }
    // ---------- items ----------
    public BBoundryData Data => _data;
    public BBoundryManager Manager => _manager;
    /// <summary>
    /// A fence is a portal exactly when FolderPath is non-empty.
    /// </summary>
    public bool IsPortal => !string.IsNullOrEmpty(_data.FolderPath);
    private void LoadItems()
    {
        // Portals return early, so _data.Items is not loaded for them and dropped items do not
        // apply.
        if (IsPortal)
        {
            LoadPortalItems();
            SetupWatcher();
            return;
        }
        _items.Clear();
        foreach (var it in _data.Items)
            _items.Add(new BBoundryItemVM(it));
    }
    /// <summary>Scan the folder live: subfolders first, then files. The model is never saved.</summary>
    private void LoadPortalItems()
    {
        _items.Clear();
        // A missing folder shows the error panel with the path and leaves the list empty; the
        // watcher is not created in that case either.
        bool missing = !Directory.Exists(_data.FolderPath);
        PortalErrorPanel.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
        PortalErrorPath.Text = _data.FolderPath;
        if (missing) return;
        try
        {
            var di = new DirectoryInfo(_data.FolderPath);
            // Folders come first, each group sorted by name with the default culture-sensitive
            // comparer.
            foreach (var dir in di.GetDirectories().OrderBy(x => x.Name))
            {
                // Entries with the Hidden attribute are skipped, both folders and files.
                if ((dir.Attributes & FileAttributes.Hidden) != 0) continue;
                _items.Add(new BBoundryItemVM(new BBoundryItem
                {
                    Name = dir.Name,
                    Path = dir.FullName
                }));
            }
            foreach (var fi in di.GetFiles().OrderBy(x => x.Name))
            {
                if ((fi.Attributes & FileAttributes.Hidden) != 0) continue;
                var ext = fi.Extension.ToLowerInvariant();
                // Shortcut files drop their extension for display: "Tool.lnk" shows as "Tool",
                // while "notes.txt" stays as is.
                var name = ext == ".lnk" || ext == ".url"
                    ? Path.GetFileNameWithoutExtension(fi.Name)
                    : fi.Name;
                _items.Add(new BBoundryItemVM(new BBoundryItem
                {
                    Name = name,
                    Path = fi.FullName
                }));
            }
        }
        catch { /* best-effort */ }
    }
    /// <summary>Watch the folder; refresh on any add/remove/rename.</summary>
    private void SetupWatcher()
    {
        // Returns if a watcher already exists, which prevents duplicate watchers. Portal_Reconnect
        // therefore disposes and nulls _watcher before calling this.
        if (_watcher != null || !Directory.Exists(_data.FolderPath)) return;
        try
        {
            // Only file and directory name changes are watched, so creates, deletes and renames
            // trigger a refresh; edits to file contents do not.
            _watcher = new FileSystemWatcher(_data.FolderPath)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                EnableRaisingEvents = true
            };
            // Watcher events arrive off the UI thread. BeginInvoke moves the full rescan onto the
            // dispatcher, because _items is bound to the UI.
            FileSystemEventHandler refresh = (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadPortalItems();
                UpdateEmptyHint();
            }));
            _watcher.Created += refresh;
            _watcher.Deleted += refresh;
            // Renamed uses RenamedEventHandler, a different delegate type from
            // FileSystemEventHandler, so it needs its own lambda.
            _watcher.Renamed += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadPortalItems();
                UpdateEmptyHint();
            }));
        }
        catch { /* watcher is best-effort */ }
    }
    protected override void OnClosed(EventArgs e)
    {
        // Disposing the watcher and unregistering from the guard keeps the shared timer from
        // calling Show on a closed window.
        _watcher?.Dispose();
        _watcher = null;
        UnregisterGuard(this);
        base.OnClosed(e);
    }
    private void UpdateEmptyHint()
    {
        // The hint shows only for a non-portal fence that is empty and not rolled up.
        EmptyHint.Visibility = !IsPortal && _items.Count == 0 && !_data.RolledUp
            ? Visibility.Visible : Visibility.Collapsed;
    }
    private void AddPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var derivedName = DeriveName(path);
        // The name is derived from the dropped path first. PlaceIntoFence then returns the path
        // stored as the item's Path, plus an OriginalPath that is later handed to
        // RestoreFromFence.
        var (finalPath, originalPath) = _manager.Mover.PlaceIntoFence(path, _data.Id);
        // Duplicates are detected case-insensitively on the path after placement; a duplicate is
        // not added.
        if (_data.Items.Any(i => string.Equals(i.Path, finalPath, StringComparison.OrdinalIgnoreCase))) return;
        var item = new BBoundryItem { Name = derivedName, Path = finalPath, OriginalPath = originalPath };
        _data.Items.Add(item);
        _items.Add(new BBoundryItemVM(item));
    }
    /// <summary>
    /// Returns the display name: shortcuts lose their extension, folders use their directory name,
    /// and other paths use the file name. Any exception, or an empty directory name, falls back to
    /// the full path.
    /// </summary>
    private static string DeriveName(string path)
    {
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".lnk" || ext == ".url")
                return Path.GetFileNameWithoutExtension(path);
            if (Directory.Exists(path))
            {
                var di = new DirectoryInfo(path);
                return string.IsNullOrEmpty(di.Name) ? path : di.Name;
            }
            return Path.GetFileName(path);
        }
        catch { return path; }
    }
    // ---------- desktop-level ----------
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The HWND exists only from OnSourceInitialized onward, which is why the desktop pinning
        // happens here and not in the constructor.
        var hwnd = new WindowInteropHelper(this).Handle;
        NativeMethods.MakeDesktopWidget(hwnd);
        NativeMethods.SendToBottom(hwnd);
        // Guard every position change: force HWND_BOTTOM and, unless the user hid
        // the window, strip SWP_HIDEWINDOW so external hides never take effect.
        HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
        // Registered after the hook so the timer's re-Show and SendToBottom meet a window that is
        // already guarded.
        RegisterGuard(this);
    }
    /// <summary>
    /// Rewrites WM_WINDOWPOSCHANGING in place and leaves handled false, so WPF still processes the
    /// message with the altered values.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_WINDOWPOSCHANGING)
        {
            // PtrToStructure makes a copy, so the edits only take effect once StructureToPtr
            // writes them back below.
            var wp = Marshal.PtrToStructure<NativeMethods.WINDOWPOS>(lParam);
            // Every position change is forced to the bottom of the z-order and gains
            // SWP_NOACTIVATE, so the fence never comes forward or takes focus.
            wp.hwndInsertAfter = NativeMethods.HWND_BOTTOM;
            wp.flags = (wp.flags | NativeMethods.SWP_NOACTIVATE) & ~0x0004u; // clear SWP_NOZORDER
            // _allowHide is true only during the Hide call inside QuickHide; every other hide
            // request loses its hide flag.
            if (!_allowHide)
                wp.flags &= ~0x0080u; // no external hiding (SWP_HIDEWINDOW)
            Marshal.StructureToPtr(wp, lParam, false);
        }
        return IntPtr.Zero;
    }
    /// <summary>Shared watchdog timer (350 ms): re-show registered windows that were minimized or hidden from outside.</summary>
    private static void RegisterGuard(BBoundryWindow w)
    {
        // Contains keeps a window from being listed twice. The timer is created lazily on the
        // first registration and is not stopped here.
        if (!_guarded.Contains(w)) _guarded.Add(w);
        if (_guardTimer == null)
        {
            _guardTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _guardTimer.Tick += GuardTick;
            _guardTimer.Start();
        }
    }
    private static void GuardTick(object? sender, EventArgs e)
    {
        // Iterates over a snapshot because Show can run window code that changes _guarded during
        // the loop.
        foreach (var w in _guarded.ToArray())
        {
            try
            {
                if (w._userHidden) continue;                       // user hid it: stay hidden
                // A minimized fence is restored to Normal on the next tick, at most 350 ms later.
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                if (!w.IsVisible)
                {
                    w.Show();                                      // undo external hides
                    var hwnd = new WindowInteropHelper(w).Handle;
                    // Re-showing can lift the window, so it is pushed back to the bottom; a zero
                    // handle means there is no HWND yet.
                    if (hwnd != IntPtr.Zero) NativeMethods.SendToBottom(hwnd);
                }
            }
            catch { }
        }
    }
    private static void UnregisterGuard(BBoundryWindow w)
    {
        _guarded.Remove(w);
    }
    // ---------- user show / hide ----------
    /// <summary>Hide until <see cref="QuickShow"/> is called; the guard leaves it hidden.</summary>
    public void QuickHide()
    {
        // Both flags are set before Hide so WndProc lets the hide through and GuardTick skips the
        // window. _allowHide is reset afterward so later outside hides are blocked again.
        _userHidden = true;
        _allowHide = true;
        Hide();
        _allowHide = false;
    }
    /// <summary>Show and immediately re-pin to the desktop layer.</summary>
    public void QuickShow()
    {
        // The flag is cleared before Show so the guard resumes watching this window.
        _userHidden = false;
        Show();
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero) NativeMethods.SendToBottom(hwnd);
    }
    // ---------- drag window (title bar) ----------
    // Ctrl+click on the title bar toggles selection instead of dragging.
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Ctrl takes priority over both double-click and drag: Ctrl+click only toggles selection.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            _manager.ToggleSelect(this);
            e.Handled = true;
            return;
        }
        if (e.ClickCount == 2)
        {
            ToggleRollUp();
            e.Handled = true;
            return;
        }
        // When the manager is locked, dragging is blocked, but Ctrl-select and double-click
        // roll-up still work.
        if (_manager.Locked) return;
        _dragging = true;
        // Screen coordinates are used because the window moves under the pointer, which would
        // shift any window-relative point.
        _dragStartScreen = PointToScreen(e.GetPosition(this));
        _dragStartLeft = Left;
        _dragStartTop = Top;
        ((UIElement)sender).CaptureMouse();
    }
    private void TitleBar_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var p = PointToScreen(e.GetPosition(this));
        // Example: started at Left 100 with the press at screen X 500; the pointer now at 530
        // gives newLeft 130, before snapping.
        double newLeft = _dragStartLeft + (p.X - _dragStartScreen.X);
        double newTop = _dragStartTop + (p.Y - _dragStartScreen.Y);
        // magnet snap to work area + other fences (12 px)
        (newLeft, newTop) = SnapPosition(newLeft, newTop);
        // selected windows move together, keeping their relative positions
        if (_selected && _manager.SelectedCount > 1)
        {
            // The delta is taken against the current Left/Top, not the press-time origin, because
            // other selected windows have already been moved by earlier deltas.
            double dx = newLeft - Left, dy = newTop - Top;
            _manager.MoveSelectedBy(dx, dy, this);
        }
        Left = newLeft;
        Top = newTop;
    }
    (double left, double top) SnapPosition(double left, double top)
    {
        // Snap candidates are the work-area edges plus the left/right and top/bottom edges of
        // every other fence. The window's own Width/Height are passed along to SnapAxis.
        var wa = SystemParameters.WorkArea;
        var xs = new List<double> { wa.Left, wa.Right };
        var ys = new List<double> { wa.Top, wa.Bottom };
        foreach (var b in _manager.OtherBounds(this))
        {
            xs.Add(b.left); xs.Add(b.left + b.width);
            ys.Add(b.top); ys.Add(b.top + b.height);
        }
        const double snap = 12;
        double nl = GeometryUtil.SnapAxis(left, Width, xs, snap);
        double nt = GeometryUtil.SnapAxis(top, Height, ys, snap);
        return (nl, nt);
    }
    // Preset level tables (internal px values, UI stays 5-step). Index 0..4.
    public static readonly int[] IconLevelPx = { 16, 24, 32, 48, 64 };
    /// <summary>
    /// Index 0 is fully opaque; higher indices are more transparent.
    /// </summary>
    public static readonly double[] OpacityLevelVal = { 1.0, 0.90, 0.80, 0.68, 0.55 };

    // ---------- public setters (refresh + save) ----------
    public void SetIconLevel(int lvl)
    {
        // The level is clamped to 1..5 first. Example: level 4 gives 48 px; level 9 clamps to 5
        // and gives 64 px.
        _data.IconSize = IconPxForLevel(lvl);
        Raise(nameof(IconSize));
        Raise(nameof(TileWidth));
        _manager.SaveSoon();
    }

    public void SetOpacityLevel(int lvl)
    {
        // ApplyLook rebuilds the background brushes, because opacity is baked into their alpha.
        _data.Opacity = OpacityForLevel(lvl);
        ApplyLook();
        _manager.SaveSoon();
    }

    /// <summary>Shared handler for the 아이콘 크기 preset buttons — Tag="1..5" (smallest→largest).</summary>
    private void IconLevelBtn_Click(object sender, RoutedEventArgs e)
    {
        // A Tag that is missing or not an integer is ignored.
        if (sender is Button btn && btn.Tag is string tag && int.TryParse(tag, out var lvl))
            SetIconLevel(lvl);
    }

    /// <summary>Map a 1..5 level to an icon pixel size (1 → 16, 2 → 24, 3 → 32, 4 → 48, 5 → 64).</summary>
    public static int IconPxForLevel(int lvl) => IconLevelPx[Math.Clamp(lvl, 1, 5) - 1];

    /// <summary>Map a 1..5 level to an opacity (1 → 1.0, 2 → 0.90, 3 → 0.80, 4 → 0.68, 5 → 0.55).</summary>
    public static double OpacityForLevel(int lvl) => OpacityLevelVal[Math.Clamp(lvl, 1, 5) - 1];
    private void TitleBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The position is written to the model only when the drag ends, not on every move.
        if (!_dragging) return;
        _dragging = false;
        ((UIElement)sender).ReleaseMouseCapture();
        _data.Left = Left; _data.Top = Top;
        _manager.SaveSoon();
    }
    // ---------- selection (manager coordinates magnet/click interaction) ----------
    public bool IsSelected => _selected;

    public void SetSelected(bool on)
    {
        // Returns without repainting when the selection state is unchanged.
        if (_selected == on) return;
        _selected = on;
        ApplyBorder();
    }

    /// <summary>Move this window by a relative offset and keep the model in sync.</summary>
    public void MoveBy(double dx, double dy)
    {
        // Updates the window and the model but does not call SaveSoon.
        Left += dx;
        Top += dy;
        _data.Left = Left;
        _data.Top = Top;
    }
    // ---------- roll up ----------
    private void ToggleRollUp()
    {
        // Only this toggle flips RolledUp and saves; ApplyRollUp itself only updates the UI.
        _data.RolledUp = !_data.RolledUp;
        ApplyRollUp(initial: false);
        _manager.SaveSoon();
    }
    private void ApplyRollUp(bool initial)
    {
        if (_data.RolledUp)
        {
            // Rolling up hides the content and shrinks to RolledHeight. _data.Height is left
            // untouched so unrolling can restore it.
            ContentScroll.Visibility = Visibility.Collapsed;
            Height = RolledHeight;
            RollUpMenuItem.Header = "펼치기";
        }
        else
        {
            ContentScroll.Visibility = Visibility.Visible;
            // During construction the height was already set from the model, so it is restored
            // only on later toggles.
            if (!initial) Height = _data.Height; // animate-free restore
            RollUpMenuItem.Header = "말아 올리기";
        }
        // Resize grips and the empty hint both depend on the roll-up state, so they are refreshed
        // here.
        UpdateResizeHandles();
        UpdateEmptyHint();
    }
    /// <summary>Border-drag handles are useless when the window is rolled up or locked.</summary>
    private void UpdateResizeHandles()
    {
        ResizeHandles.Visibility = (_manager.Locked || _data.RolledUp)
            ? Visibility.Collapsed : Visibility.Visible;
    }
    // ---------- rename (used by title context menu and item context menu) ----------
    private void BeginRename()
    {
        var dlg = new RenameDialog(_data.Title);
        // A cancelled dialog or a blank name leaves the title unchanged; accepted names are
        // trimmed.
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.Value))
        {
            _data.Title = dlg.Value.Trim();
            TitleText.Text = _data.Title;
            _manager.SaveSoon();
        }
    }
    // ============ title context menu ============
    private void TitleMenu_Rename(object sender, RoutedEventArgs e) => BeginRename();
    private void TitleMenu_RollUp(object sender, RoutedEventArgs e) => ToggleRollUp();
    private void TitleMenu_NewFence(object sender, RoutedEventArgs e) => _manager.CreateFence();
    private void TitleMenu_NewFolderPortal(object sender, RoutedEventArgs e)
    {
        // `using` disposes the WinForms folder dialog once the method exits.
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "포털로 띄울 폴더를 선택하세요 (실시간 미러링)",
            UseDescriptionForTitle = true
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            _manager.CreateFolderPortal(dlg.SelectedPath);
    }
    private void Portal_Reconnect(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "다시 연동할 폴더를 선택하세요",
            UseDescriptionForTitle = true
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        _data.FolderPath = dlg.SelectedPath;
        // Trailing separators are trimmed so DirectoryInfo.Name yields the folder name:
        // "D:\Photos\" gives "Photos", shown with a folder emoji prefix.
        _data.Title = "📁 " + new DirectoryInfo(dlg.SelectedPath.TrimEnd('\\', '/')).Name;
        TitleText.Text = _data.Title;
        // The old watcher must be dropped first, or SetupWatcher would return early and keep
        // watching the previous folder.
        _watcher?.Dispose();
        _watcher = null;
        LoadPortalItems();
        SetupWatcher();
        UpdateEmptyHint();
        _manager.SaveSoon();
    }
    private void Portal_Remove(object sender, RoutedEventArgs e) => _manager.RemoveFence(this, _data);
    private void TitleMenu_Delete(object sender, RoutedEventArgs e)
    {
        // Counts the items that carry an OriginalPath, so the confirmation message mentions them
        // only when there are some.
        int relocated = _data.Items.Count(i => !string.IsNullOrEmpty(i.OriginalPath));
        var msg = $"'{_data.Title}' 정리함을 삭제할까요?"
                  + (relocated > 0 ? $"\n\n바탕화면에서 옮겨온 {relocated}개 항목은 원래 위치로 되돌립니다."
                                   + "\n(실제 파일은 삭제되지 않습니다.)"
                                   : "\n\n(실제 파일은 삭제되지 않습니다.)");
        if (MessageBox.Show(msg, "BBoundry", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Every item is handed to RestoreFromFence before the fence is removed.
        foreach (var it in _data.Items)
            _manager.Mover.RestoreFromFence(it.Path, it.OriginalPath);
        _manager.RemoveFence(this, _data);
    }
    private void TitleMenu_Settings(object sender, RoutedEventArgs e)
    {
        var dlg = new BBoundrySettingsDialog(this);
        // Shown modeless, so the fence and its settings dialog stay usable together.
        dlg.Show();
        dlg.Activate();
    }
    // ============ all-windows shortcuts (one click to fix overlaps) ============
    private void AllMenu_Arrange(object sender, RoutedEventArgs e) => _manager.ArrangeAll();
    private void AllMenu_IconSize(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string tag && int.TryParse(tag, out var lvl))
            _manager.ApplyIconLevelAll(lvl);
    }
    private void AllMenu_Opacity(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string tag && int.TryParse(tag, out var lvl))
            _manager.ApplyOpacityLevelAll(lvl);
    }
    private void AllMenu_Color(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string tag)
            _manager.ApplyColorAll(tag);
    }
    private void TitleMenu_ToggleTitleBar(object sender, RoutedEventArgs e)
    {
        _data.ShowTitleBar = !_data.ShowTitleBar;
        ApplyTitleBarVisibility();
        // The rolled height depends on ShowTitleBar, so a rolled fence is resized at once; an
        // unrolled fence keeps its height.
        if (_data.RolledUp) Height = RolledHeight;
        _manager.SaveSoon();
    }
    private void TitleMenu_Color(object sender, RoutedEventArgs e)
    {
        // Ignores clicks unless the sender is a MenuItem with a string Tag; unknown keys map to
        // the default color in ColorPreset.
        if (sender is not MenuItem mi || mi.Tag is not string key) return;
        _data.Color = ColorPreset(key);
        ApplyLook();
        _manager.SaveSoon();
    }
    private void TitleMenu_IconSize(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string tag && int.TryParse(tag, out var lvl))
            SetIconLevel(lvl);
    }
    private void TitleMenu_Opacity(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.Tag is string tag && int.TryParse(tag, out var lvl))
            SetOpacityLevel(lvl);
    }
    /// <summary>
    /// ApplyLook and ApplyBorder both route to UpdateChrome, so every visual change passes through
    /// one place.
    /// </summary>
    private void ApplyLook() => UpdateChrome();

    // Near-transparent body (alpha=1) — keeps hit-testing alive while invisible
    private static readonly System.Windows.Media.SolidColorBrush _nearTransparent = CreateNearTransparent();
    /// <summary>
    /// A black brush with alpha 1 of 255, frozen so that one static instance can be shared by all
    /// windows.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush CreateNearTransparent()
    {
        var b = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(1, 0, 0, 0));
        b.Freeze();
        return b;
    }

    private void UpdateChrome()
    {
        // When nothing engages the chrome, the fence shows only the near-invisible body and a
        // zero-opacity title bar until hovered, dragged over, resized or selected.
        bool engaged = _borderHover || _resizing || _dragHover || _data.ShowBorder || _selected;
        var color = ParseColor(_data.Color, "#202830");
        if (engaged)
        {
            RootBorder.Background = SolidBrush(color, _data.Opacity);
            // The title bar is the body color lightened by 1.35, with opacity raised by 0.08 and
            // capped at 1. Example: 0.55 becomes 0.63, and 0.95 becomes 1.0.
            TitleBar.Background = SolidBrush(Lighten(color, 1.35), Math.Min(1.0, _data.Opacity + 0.08));
            // The shadow effect is created once per window and reused each time the chrome
            // engages.
            RootBorder.Effect = _shadowFx ??= new DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.45
            };
            TitleBar.Opacity = 1;
        }
        else
        {
            RootBorder.Background = _nearTransparent;
            RootBorder.Effect = null;
            TitleBar.Opacity = 0;
        }
        HoverGlow.Opacity = (_borderHover && !_dragHover) ? 1.0 : 0.0;
        // Priority runs selected, then drag hover, resizing, pointer hover and ShowBorder, else a
        // fully transparent border.
        var borderHex = _selected ? "#FF33D6FF"
                        : _dragHover ? "#FF4DA6FF"
                        : _resizing ? "#99FFFFFF"
                        : _borderHover ? "#33FFFFFF"
                        : (_data.ShowBorder ? "#44FFFFFF" : "#00FFFFFF");
        // Drag hover thickens the border to 2 px; every other state uses 1 px.
        RootBorder.BorderThickness = new Thickness(_dragHover ? 2 : 1);
        var bb = new System.Windows.Media.SolidColorBrush(ParseColor(borderHex, "#00FFFFFF"));
        bb.Freeze();
        RootBorder.BorderBrush = bb;
    }

    private bool _borderHover;
    private bool _dragHover;
    private DropShadowEffect? _shadowFx;
    private bool _selected;
    private void ApplyTitleBarVisibility()
        => TitleBar.Visibility = _data.ShowTitleBar ? Visibility.Visible : Visibility.Collapsed;
    private void EnsureOnScreen()
    {
        // keep somewhere reachable even if monitor layout changed while away
        var (l, t) = GeometryUtil.EnsureOnScreen(
            Left, Top, Width, Height,
            SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight, 80);
        // The window and model are updated and a save is scheduled only when the position actually
        // changed.
        if (l != Left || t != Top)
        {
            Left = l; Top = t;
            _data.Left = l; _data.Top = t;
            _manager.SaveSoon();
        }
    }
    private void ApplyBorder() => UpdateChrome();

    // ---------- hover (border glow while pointer is over the fence) ----------
    private void RootBorder_MouseEnter(object sender, MouseEventArgs e)
    { _borderHover = true; ApplyBorder(); }
    private void RootBorder_MouseLeave(object sender, MouseEventArgs e)
    { _borderHover = false; ApplyBorder(); }
    /// <summary>Parse a color string, with fallback color on invalid input.</summary>
    private static Color ParseColor(string hex, string fallback)
    {
        // If hex fails to parse, fallback is parsed instead; a fallback that also fails lets the
        // exception escape.
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return (Color)ColorConverter.ConvertFromString(fallback); }
    }
    private static SolidColorBrush SolidBrush(Color rgb, double opacity)
    {
        // Opacity is scaled to a byte alpha. Example: 0.68 × 255 = 173.4, stored as 173; values
        // outside 0..1 clamp to 0 or 255.
        var b = new SolidColorBrush(Color.FromArgb(
            (byte)Math.Clamp(opacity * 255, 0, 255), rgb.R, rgb.G, rgb.B));
        b.Freeze();
        return b;
    }
    /// <summary>Brighten RGB by a factor (0..255 clamped) — used for the title bar.</summary>
    private static Color Lighten(Color c, double factor)
    {
        // Each channel is multiplied and clamped. Example: 32 × 1.35 = 43.2 gives 43, and 200 ×
        // 1.35 = 270 gives 255.
        byte L(byte v) => (byte)Math.Clamp(v * factor, 0, 255);
        return Color.FromRgb(L(c.R), L(c.G), L(c.B));
    }
    /// <summary>Build an opaque frozen brush from a hex color.</summary>
    private static SolidColorBrush BrushFrom(string hex, string fallback)
    {
        // Always fully opaque (alpha 255).
        var c = ParseColor(hex, fallback);
        return SolidBrush(c, 1);
    }
    /// <summary>Named color presets (UI key → "#RRGGBB" value).</summary>
    public static string ColorPreset(string key) => key switch
    {
        "blue" => "#1B2A4A",
        "green" => "#163528",
        "purple" => "#2A1B40",
        "gray" => "#2A2E33",
        "red" => "#3A1D22",
        "teal" => "#123634",
        "indigo" => "#1E2150",
        _ => "#202830"
    };

    // ---------- resize fence by dragging its border ----------
    private const double MinW = 140, MinH = 90;
    private bool _resizing;
    /// <summary>
    /// Direction string taken from the grip's Tag and passed unchanged to ResizeRect.
    /// </summary>
    private string _resizeDir = "";
    private Point _resizeStartScreen;
    /// <summary>
    /// Window rectangle captured on press; every move is recomputed from it.
    /// </summary>
    private double _rsLeft, _rsTop, _rsW, _rsH;
    private void Resize_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Matches UpdateResizeHandles: resizing is refused while locked or rolled up, even if a
        // grip is hit.
        if (_manager.Locked || _data.RolledUp) return;
        if (sender is not FrameworkElement fe || fe.Tag is not string dir) return;
        _resizing = true;
        _resizeDir = dir;
        _resizeStartScreen = PointToScreen(e.GetPosition(this));
        _rsLeft = Left; _rsTop = Top; _rsW = Width; _rsH = Height;
        // Capturing the grip keeps move events coming when the pointer leaves the thin border
        // element.
        fe.CaptureMouse();
        // Setting _resizing first makes ApplyBorder draw the resize border state.
        ApplyBorder();
        e.Handled = true;
    }
    private void Resize_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_resizing) return;
        var p = PointToScreen(e.GetPosition(this));
        // The offset is measured from the press point, so ResizeRect always works from the
        // original rectangle with MinW 140 and MinH 90 as limits.
        double dx = p.X - _resizeStartScreen.X;
        double dy = p.Y - _resizeStartScreen.Y;
        var (nl, nt, nw, nh) = GeometryUtil.ResizeRect(
            _resizeDir, _rsLeft, _rsTop, _rsW, _rsH, dx, dy, MinW, MinH);
        Left = nl; Top = nt; Width = nw; Height = nh;
    }
    private void Resize_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_resizing) return;
        _resizing = false;
        if (sender is FrameworkElement fe) fe.ReleaseMouseCapture();
        // The whole rectangle is persisted only on release.
        _data.Left = Left; _data.Top = Top; _data.Width = Width; _data.Height = Height;
        _manager.SaveSoon();
        ApplyBorder();
    }
    // ============ drag & drop on fence ============
    private void Window_DragEnter(object sender, DragEventArgs e)
    {
        // File drops are offered as Move; anything else shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Move : DragDropEffects.None;
        _dragHover = true;
        ApplyBorder();
        e.Handled = true;
    }
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }
    private void Window_DragLeave(object sender, DragEventArgs e)
    {
        _dragHover = false;
        ApplyBorder();
    }
    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Hover is cleared before the portal and format checks, so the highlight also goes away
        // when the drop is ignored.
        _dragHover = false;
        ApplyBorder();
        if (IsPortal) return; // 포털은 단방향 미러 — 드롭 무시
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
        foreach (var p in paths) AddPath(p);
        // A rolled-up fence unrolls when the drop leaves it with items, so the new items become
        // visible.
        if (_data.RolledUp && _items.Count > 0)
        {
            _data.RolledUp = false;
            ApplyRollUp(initial: false);
        }
        UpdateEmptyHint();
        _manager.SaveSoon();
    }
    // ============ drag item: double-click open, single-drag out of fence ============
    private Point _itemDownPos;
    private BBoundryItemVM? _itemDownVm;
    private bool _itemArmed;
    private void Item_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not BBoundryItemVM vm) return;
        // A double-click launches the item and does not arm a drag.
        if (e.ClickCount == 2)
        {
            Launch(vm);
            e.Handled = true;
            return;
        }
        _itemDownPos = e.GetPosition(this);
        _itemDownVm = vm;
        _itemArmed = true;
        e.Handled = true; // keep the press from DragSurface, which would drag the fence instead
    }
    private void Item_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_itemArmed || _itemDownVm == null || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(this);
        // A drag starts only after the pointer moves at least 6 px on either axis from the press
        // point.
        if (Math.Abs(p.X - _itemDownPos.X) < 6 &&
            Math.Abs(p.Y - _itemDownPos.Y) < 6)
            return;
        _itemArmed = false; // one drag per press
        var vm = _itemDownVm;
        // Items whose path no longer exists on disk are not offered for dragging.
        if (!File.Exists(vm.Path) && !Directory.Exists(vm.Path)) return;
        var data = new DataObject(DataFormats.FileDrop, new[] { vm.Path });
        // DoDragDrop blocks until the drop finishes, so the existence check below sees the result
        // of that drop.
        DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Copy | DragDropEffects.Move);
        // If the shell moved it out to the desktop, drop it from this fence (no recycle)
        if (!File.Exists(vm.Path) && !Directory.Exists(vm.Path))
        {
            _data.Items.Remove(vm.Model);
            _items.Remove(vm);
            UpdateEmptyHint();
            _manager.SaveSoon();
        }
    }
    private void Item_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing the button disarms the drag, so a later move with no press does not start one.
        _itemArmed = false;
    }
    // ============ launch helpers (item context menu) ============
    private static void Launch(BBoundryItemVM vm)
    {
        try
        {
            // UseShellExecute lets the shell open folders, documents and shortcuts with their
            // associated handler; failures show a warning with the path.
            Process.Start(new ProcessStartInfo(vm.Path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"열 수 없습니다:\n{vm.Path}\n\n{ex.Message}", "BBoundry",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private static BBoundryItemVM? VmFromMenu(object sender)
    {
        // The item element is the context menu's PlacementTarget, so its DataContext is the
        // clicked view model.
        if (sender is MenuItem mi && mi.Parent is ContextMenu cm && cm.PlacementTarget is FrameworkElement fe)
            return fe.DataContext as BBoundryItemVM;
        return null;
    }
    private void ItemMenu_Open(object sender, RoutedEventArgs e)
    {
        if (VmFromMenu(sender) is { } vm) Launch(vm);
    }
    private void ItemMenu_OpenLocation(object sender, RoutedEventArgs e)
    {
        if (VmFromMenu(sender) is not { } vm) return;
        // Explorer's /select switch opens the parent folder with the item highlighted; the quotes
        // keep paths with spaces intact. Failures are ignored.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{vm.Path}\"") { UseShellExecute = true }); }
        catch { }
    }
    private void ItemMenu_RefreshIcon(object sender, RoutedEventArgs e)
    {
        if (VmFromMenu(sender) is { } vm) vm.RefreshIcon();
    }
    private void ItemMenu_Rename(object sender, RoutedEventArgs e)
    {
        if (VmFromMenu(sender) is not { } vm) return;
        var dlg = new RenameDialog(vm.Name) { Owner = null };
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.Value))
        {
            // Only the view model's Name changes; blank input is rejected and accepted input is
            // trimmed.
            vm.Name = dlg.Value.Trim();
            _manager.SaveSoon();
        }
    }
    private void ItemMenu_Remove(object sender, RoutedEventArgs e)
    {
        if (VmFromMenu(sender) is not { } vm) return;
        // The item is handed to RestoreFromFence before it is dropped from both the model and the
        // bound list.
        _manager.Mover.RestoreFromFence(vm.Model.Path, vm.Model.OriginalPath);
        _data.Items.Remove(vm.Model);
        _items.Remove(vm);
        UpdateEmptyHint();
        _manager.SaveSoon();
    }
    /// <summary>
    /// Called from outside this window when the manager's lock state flips; it only refreshes the
    /// resize grips.
    /// </summary>
    public void OnLockChanged()
    {
        UpdateResizeHandles(); // lock hides the resize grips when engaged
    }
}
