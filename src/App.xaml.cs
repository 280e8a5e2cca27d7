/*
 * Runs the desktop-fence tray application. A named mutex keeps one instance running. A second
 * launch either signals the first through a named event, when given --new-fence, or shows a notice
 * and quits. The first instance loads every fence through BBoundryManager, backed by
 * StorageService. It then routes four inputs to that manager: the cross-process event, the tray
 * menu, a desktop mouse hook for double-click hiding and right-drag drawing, and global Ctrl+Alt
 * hotkeys on a message-only window. OnExit unwinds all of this, saving state before the fences
 * close.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using System.Windows.Interop;
using System.Linq;
using System.IO;
using System.Threading;
using BBoundry.Interop;
using BBoundry.Models;
using BBoundry.Services;
using BBoundry.Views;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace BBoundry;

/// <summary>
/// 진입점. 단일 인스턴스, 매니저, 트레이, 훅, 전역 단축키 조립.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Created in OnStartup with initial ownership requested; whether this process created it
    /// decides if it is the running instance.
    /// </summary>
    private Mutex? _mutex;
    private NotifyIcon? _tray;
    private BBoundryManager? _manager;
    private DesktopMouseHook? _hook;
    private StorageService? _storage;
    private RubberBandWindow? _rubber;
    private HwndSource? _hotkeySource;

    /// <summary>
    /// Shared by name between processes: the running instance waits on it, and a second launch only
    /// opens and sets it.
    /// </summary>
    private const string NewFenceEventName = "FenceLite_NewFence_Event_8f3a";
    private EventWaitHandle? _newFenceEvent;
    private RegisteredWaitHandle? _newFenceWait;

    // 전역 단축키 ID
    private const int HK_NEW = 1;
    private const int HK_HIDE = 2;
    private const int HK_LOCK = 3;
    private const int HK_BACKUP = 4;

    private ToolStripMenuItem? _lockItem;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Marking the exception handled keeps the dispatcher loop alive, so a failure in one
        // handler is logged instead of ending the app.
        DispatcherUnhandledException += (_, ex) =>
        {
            TryLogError("UI", ex.Exception);
            ex.Handled = true; // 앱이 죽지 않게 — 아이콘 합성 등 부수 실패로 전체가 꺼지면 안 됨
        };
        // Exceptions from non-dispatcher threads can only be logged here; ExceptionObject may not
        // be an Exception, in which case null is logged.
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
            TryLogError("Domain", ex.ExceptionObject as Exception);
        bool wantNewFence = e.Args.Contains("--new-fence");
        // The out flag is true only for the first process to create this name; later launches fall
        // into the branch below.
        _mutex = new Mutex(true, "FenceLite_SingleInstance_8f3a", out bool created);
        if (!created)
        {
            // 이미 실행 중이면 기존 인스턴스에 신호만 보낸다.
            if (wantNewFence)
            {
                SignalNewFence();
            }
            else
            {
                MessageBox.Show("BBoundry가 이미 실행 중입니다.", "BBoundry",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // Shutdown does not stop OnStartup by itself, so the return is what keeps the
            // duplicate instance from building a manager and tray.
            Shutdown();
            return;
        }

        _storage = new StorageService(null);
        _manager = new BBoundryManager(_storage);
        // OpenAll restores the saved fences, and SaveNow writes the state straight back before any
        // other setup runs.
        _manager.OpenAll();
        _manager.SaveNow();

        // The signal wait comes first, so a --new-fence launch arriving during the rest of startup
        // is already caught.
        SetupNewFenceSignal();
        SetupTray();
        SetupHook();
        SetupHotkeys();
        AutoInstallDesktopMenu();

        // Handled only after the tray, hook and hotkeys exist, so the first launch with
        // --new-fence also opens a fence.
        if (wantNewFence)
        {
            _manager.CreateFence();
        }

        // The first callback shows a message as a tray balloon, marshalled onto the UI thread; the
        // second lets the update check end the app through OnExitRequested.
        UpdateService.CheckAndUpdateAsync(msg => Dispatcher.Invoke(() =>
        {
            _tray?.ShowBalloonTip(3000, "BBoundry", msg, ToolTipIcon.Info);
        }), OnExitRequested);
    }

    /// <summary>다른 인스턴스가 보내는 '새 정리함' 신호를 기다린다.</summary>
    private void SetupNewFenceSignal()
    {
        // AutoReset means each Set releases one wait and then clears itself, so every signal
        // yields exactly one CreateFence.
        _newFenceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, NewFenceEventName);
        // Timeout -1 waits forever, and executeOnlyOnce false re-arms the wait after each signal.
        // The callback runs on a thread-pool thread, hence BeginInvoke to the dispatcher.
        _newFenceWait = ThreadPool.RegisterWaitForSingleObject(_newFenceEvent, (_, _) =>
        {
            Dispatcher.BeginInvoke(new Action(() => _manager?.CreateFence()));
        }, null, -1, false);
    }

    /// <summary>기존 인스턴스에 '새 정리함' 신호를 보낸다.</summary>
    private static void SignalNewFence()
    {
        try
        {
            // Open or Set failures, such as the event being gone because the first instance is
            // exiting, are swallowed, so the second launch just quits quietly.
            EventWaitHandle.OpenExisting(NewFenceEventName).Set();
        }
        catch { }
    }

    /// <summary>시작 때마다 바탕화면 우클릭 메뉴를 최신 exe 경로로 (재)등록한다.</summary>
    private void AutoInstallDesktopMenu()
    {
        if (_manager == null) return;
        // The first run registers the menu and records the flag; later runs only call EnsureFresh,
        // so a moved exe keeps a working menu entry.
        if (!_manager.State.DesktopMenuInstalled)
        {
            DesktopMenuRegistration.Register();
            _manager.State.DesktopMenuInstalled = true;
            _manager.SaveNow();
        }
        else
        {
            DesktopMenuRegistration.EnsureFresh();
        }
    }

    private void SetupHook()
    {
        _hook = new DesktopMouseHook();
        // Hook events are posted to the dispatcher with BeginInvoke, so the hook callback returns
        // without waiting for WPF work.
        _hook.DoubleClicked += () =>
        {
            if (_manager?.State is { QuickHideEnabled: true })
                Dispatcher.BeginInvoke(new Action(() => _manager.ToggleHideAll()));
        };
        _hook.RightDragStart += (sx, sy) => Dispatcher.BeginInvoke(new Action(() =>
        {
            // The rubber-band window is created on the first drag and reused afterwards; it starts
            // as a 1×1 box at the press point.
            if (_rubber == null) _rubber = new RubberBandWindow();
            _rubber.SetBoundsPx(sx, sy, 1, 1);
            _rubber.Show();
        }));
        _hook.RightDragMove += (x, y, w, h) => Dispatcher.BeginInvoke(new Action(() =>
        {
            // A move with no window yet created is ignored. Otherwise the window is shown again if
            // hidden, since move can arrive after a previous end.
            if (_rubber == null) return;
            _rubber.SetBoundsPx(x, y, w, h);
            if (!_rubber.IsVisible) _rubber.Show();
        }));
        _hook.RightDragEnd += (x, y, w, h) => Dispatcher.BeginInvoke(new Action(() =>
        {
            // Hiding comes before CreateFenceAt so the band does not overlap the new fence.
            // Coordinates are divided by _scale: at 1.5, a 300-pixel drag becomes 200 DIP.
            _rubber?.Hide();
            // 물리 픽셀 → WPF DIP 변환 (창 좌표는 DIP)
            _manager?.CreateFenceAt(x / _scale, y / _scale, w / _scale, h / _scale);
        }));
        _hook.Install();
    }

    /// <summary>
    /// Read once when App is constructed; later changes to display scaling are not picked up by the
    /// drag conversion.
    /// </summary>
    private readonly double _scale = NativeMethods.SystemScale();

    private void SetupHotkeys()
    {
        var p = new HwndSourceParameters("FenceLiteHotkeys")
        {
            Width = 0,
            Height = 0,
            ParentWindow = new IntPtr(-3) // HWND_MESSAGE
        };
        // The hotkeys are bound to this window's handle, and HotkeyProc receives their WM_HOTKEY
        // messages.
        _hotkeySource = new HwndSource(p);
        _hotkeySource.AddHook(HotkeyProc);
        const uint mods = 0x4003; // MOD_CONTROL | MOD_ALT | MOD_NOREPEAT
        IntPtr h = _hotkeySource.Handle;
        // RegisterHotKey results are not checked, so a combination already held by another program
        // stays silently inactive.
        NativeMethods.RegisterHotKey(h, HK_NEW, mods, 0x4E);    // Ctrl+Alt+N
        NativeMethods.RegisterHotKey(h, HK_HIDE, mods, 0x48);   // Ctrl+Alt+H
        NativeMethods.RegisterHotKey(h, HK_LOCK, mods, 0x4C);   // Ctrl+Alt+L
        NativeMethods.RegisterHotKey(h, HK_BACKUP, mods, 0x42); // Ctrl+Alt+B
    }

    private IntPtr HotkeyProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY)
        {
            // wParam carries the ID passed to RegisterHotKey; IDs outside the four constants fall
            // through unhandled.
            switch (wParam.ToInt32())
            {
                case HK_NEW:
                    _manager?.CreateFence();
                    handled = true;
                    break;
                case HK_HIDE:
                    _manager?.ToggleHideAll();
                    handled = true;
                    break;
                case HK_LOCK:
                    // The lock toggles from the current state, and SyncLockMenu then copies it
                    // onto the tray check mark so both stay in step.
                    _manager?.SetLocked(!(_manager?.Locked ?? false));
                    SyncLockMenu();
                    handled = true;
                    break;
                case HK_BACKUP:
                    BackupLayout();
                    handled = true;
                    break;
            }
        }
        // Zero is returned for every message; only the handled flag tells WPF whether the hotkey
        // was consumed.
        return IntPtr.Zero;
    }

    private void SetupTray()
    {
        _tray = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Visible = true,
            Text = "BBoundry — 바탕화면 정리"
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("새 정리함\tCtrl+Alt+N", null, (_, _) =>
        {
            Dispatcher.Invoke(() => _manager?.CreateFence());
        });
        // 폴더 포털: 폴더를 골라 실시간 미러 정리함을 만든다
        menu.Items.Add("📁 폴더 포털 만들기", null, (_, _) =>
        {
            Dispatcher.Invoke(() =>
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = "포털로 띄울 폴더를 선택하세요 (실시간 미러링)",
                    UseDescriptionForTitle = true
                };
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    _manager?.CreateFolderPortal(dlg.SelectedPath);
            });
        });
        menu.Items.Add("정리함 숨기기/보이기\tCtrl+Alt+H", null, (_, _) =>
        {
            Dispatcher.Invoke(() => _manager?.ToggleHideAll());
        });
        // CheckOnClick flips Checked before Click fires, so the handler passes the new state to
        // SetLocked.
        _lockItem = new ToolStripMenuItem("위치 잠금\tCtrl+Alt+L")
        {
            CheckOnClick = true,
            Checked = _manager?.Locked ?? false
        };
        _lockItem.Click += (_, _) =>
        {
            Dispatcher.Invoke(() => _manager?.SetLocked(_lockItem.Checked));
        };
        menu.Items.Add(_lockItem);
        var quickHideItem = new ToolStripMenuItem("바탕화면 더블클릭으로 숨기기")
        {
            CheckOnClick = true,
            Checked = _manager?.State.QuickHideEnabled ?? true
        };
        quickHideItem.Click += (_, _) => Dispatcher.Invoke(() =>
        {
            if (_manager != null)
            {
                _manager.State.QuickHideEnabled = quickHideItem.Checked;
                _manager.SaveSoon();
            }
        });
        menu.Items.Add(quickHideItem);
        var desktopMenuItem = new ToolStripMenuItem("바탕화면 우클릭 메뉴 등록")
        {
            CheckOnClick = true,
            Checked = DesktopMenuRegistration.IsRegistered()
        };
        desktopMenuItem.Click += (_, _) => Dispatcher.Invoke(() =>
        {
            if (desktopMenuItem.Checked) DesktopMenuRegistration.Register();
            else DesktopMenuRegistration.Unregister();
            if (_manager != null)
            {
                _manager.State.DesktopMenuInstalled = true;
                _manager.SaveSoon();
            }
        });
        menu.Items.Add(desktopMenuItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("전체 정렬 (겹침 없이 자동 블록 배치)", null, (_, _) =>
        {
            Dispatcher.Invoke(() => _manager?.ArrangeAll());
        });

        // 모든 정리함에 일괄 적용
        var iconLevelTop = new ToolStripMenuItem("전체 아이콘 크기");
        foreach (var lvl in new[] { ("1 (아주 작게)", 1), ("2 (작게)", 2), ("3 (보통)", 3), ("4 (크게)", 4), ("5 (아주 크게)", 5) })
        {
            // Copied into a local so each submenu item's lambda keeps its own level rather than a
            // shared variable.
            int level = lvl.Item2;
            iconLevelTop.DropDownItems.Add(lvl.Item1, null, (_, _) => Dispatcher.Invoke(() => _manager?.ApplyIconLevelAll(level)));
        }
        menu.Items.Add(iconLevelTop);

        var opacityTop = new ToolStripMenuItem("전체 투명도");
        foreach (var lvl in new[] { ("1 (가장 진하게)", 1), ("2", 2), ("3 (보통)", 3), ("4", 4), ("5 (가장 연하게)", 5) })
        {
            int level = lvl.Item2;
            opacityTop.DropDownItems.Add(lvl.Item1, null, (_, _) => Dispatcher.Invoke(() => _manager?.ApplyOpacityLevelAll(level)));
        }
        menu.Items.Add(opacityTop);

        var themeTop = new ToolStripMenuItem("전체 색상");
        foreach (var th in new[] { ("다크", "dark"), ("블루", "blue"), ("그린", "green"), ("퍼플", "purple"), ("그레이", "gray"), ("레드", "red"), ("틸", "teal"), ("인디고", "indigo") })
        {
            string key = th.Item2;
            themeTop.DropDownItems.Add(th.Item1, null, (_, _) => Dispatcher.Invoke(() => _manager?.ApplyColorAll(key)));
        }
        menu.Items.Add(themeTop);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("레이아웃 백업\tCtrl+Alt+B", null, (_, _) => Dispatcher.Invoke(BackupLayout));
        menu.Items.Add("레이아웃 복원", null, (_, _) => Dispatcher.Invoke(RestoreLayout));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("도움말 (사용법)", null, (_, _) => Dispatcher.Invoke(ShowHelp));
        menu.Items.Add("데이터 폴더 열기", null, (_, _) =>
        {
            // An empty FileName is used when storage is missing; the resulting launch failure,
            // like any other, is swallowed.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _storage?.DataDirectory ?? string.Empty, UseShellExecute = true }); } catch { }
        });
        menu.Items.Add("종료", null, (_, _) => Dispatcher.Invoke(new Action(Shutdown)));

        _tray.ContextMenuStrip = menu;
        // 트레이 더블클릭 = 새 정리함
        _tray.MouseDoubleClick += (_, _) => Dispatcher.Invoke(() => _manager?.CreateFence());
    }

    private void SyncLockMenu()
    {
        if (_lockItem != null && _manager != null) _lockItem.Checked = _manager.Locked;
    }

    private void BackupLayout()
    {
        // A missing manager counts as a failed backup and gets the same "nothing to back up"
        // balloon.
        bool ok = _manager?.BackupLayout() ?? false;
        _tray?.ShowBalloonTip(2000, "BBoundry", ok ? "현재 레이아웃을 백업했습니다." : "백업할 데이터가 없습니다.", ToolTipIcon.Info);
    }

    private void RestoreLayout()
    {
        if (_manager == null) return;
        if (MessageBox.Show("백업된 레이아웃으로 되돌릴까요?\n현재 배치는 사라집니다.", "BBoundry",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        bool ok = _manager.RestoreLayout();
        // Restoring replaces the saved state, so the lock check mark is refreshed from the manager
        // afterwards.
        SyncLockMenu();
        _tray?.ShowBalloonTip(2000, "BBoundry", ok ? "레이아웃을 복원했습니다." : "백업 파일이 없습니다.", ToolTipIcon.Info);
    }

    private static void ShowHelp()
    {
        MessageBox.Show(
            "BBoundry 사용법\n\n" +
            "● 펜스 만들기\n" +
            "   - 바탕화면 빈 곳에서 마우스 오른쪽 버튼으로 드래그\n" +
            "   - 트레이 아이콘 더블클릭 / 우클릭 → 새 정리함\n\n" +
            "● 항목 담기 : 파일·폴더·바로가기를 펜스로 드래그\n" +
            "● 실행 : 아이콘 더블클릭\n" +
            "● 이동/크기 : 제목줄 드래그 / 우하단 모서리 드래그\n" +
            "● 말아올리기 : 제목줄 더블클릭\n" +
            "● 이름·색상·투명도·아이콘 크기 : 제목줄 우클릭 메뉴\n\n" +
            "● 단축키 (전역)\n" +
            "   Ctrl+Alt+N : 새 정리함\n" +
            "   Ctrl+Alt+H : 전체 숨기기/보이기\n" +
            "   Ctrl+Alt+L : 위치 잠금 토글\n" +
            "   Ctrl+Alt+B : 레이아웃 백업\n" +
            "   바탕화면 빈 곳 더블클릭 : 전체 숨기기/보이기\n\n" +
            "● 바탕화면 우클릭 → '새 정리함 만들기' 로도 생성\n" +
            "   (트레이 메뉴에서 등록/해제 가능)",
            "BBoundry 도움말", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>트레이 아이콘 = 앱 자체 아이콘 (.exe 임베드).</summary>
    private static Icon LoadTrayIcon()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                // Any failure, an empty process path or a null result falls through to the stock
                // application icon.
                Icon? icon = Icon.ExtractAssociatedIcon(exe);
                if (icon != null) return icon;
            }
        }
        catch { }
        return SystemIcons.Application;
    }

    private static void TryLogError(string kind, Exception? ex)
    {
        try
        {
            // Each error is appended with a timestamp to error.log under the roaming AppData
            // folder. The folder is created on demand, and every IO failure is swallowed so
            // logging can never raise a second exception from a handler.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenceLite");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {kind}: {ex}\n\n");
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            if (_hotkeySource != null)
            {
                // Hotkeys are unregistered while the handle is still valid, so this happens before
                // the source is disposed.
                IntPtr h = _hotkeySource.Handle;
                NativeMethods.UnregisterHotKey(h, HK_NEW);
                NativeMethods.UnregisterHotKey(h, HK_HIDE);
                NativeMethods.UnregisterHotKey(h, HK_LOCK);
                NativeMethods.UnregisterHotKey(h, HK_BACKUP);
                _hotkeySource.Dispose();
            }
            // The thread-pool wait is removed before its event handle is disposed.
            _newFenceWait?.Unregister(null);
            _newFenceEvent?.Dispose();
            // State is saved before CloseAll tears the fence windows down.
            _manager?.SaveNow();
            _manager?.CloseAll();
            _hook?.Dispose();
            _rubber?.Close();
            if (_tray != null)
            {
                // Hiding the icon before Dispose removes it from the notification area at once.
                _tray.Visible = false;
                _tray.Dispose();
            }
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
        }
        catch { }
        // The cleanup shares one try, so a throw at any step skips the later ones, yet base.OnExit
        // still runs.
        base.OnExit(e);
    }

    private void OnExitRequested()
    {
        // Passed to the update check, which may call it from another thread, so Shutdown is
        // invoked on the dispatcher.
        Dispatcher.Invoke(new Action(Shutdown));
    }
}
