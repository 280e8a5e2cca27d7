/*
 * Adds, refreshes and removes a per-user entry on the desktop background context menu, stored
 * under HKCU, that starts this executable with NewFenceArg. Every method catches registry errors;
 * all but EnsureFresh report them by returning false.
 */
using Microsoft.Win32;

namespace BBoundry.Services;

// 바탕화면 우클릭 메뉴에 '새 정리함 만들기' (HKCU, 관리자 권한 불필요).
public static class DesktopMenuRegistration
{
    private const string KeyPath = @"Software\Classes\DesktopBackground\Shell\FenceLite";

    public const string NewFenceArg = "--new-fence";

    public static bool IsRegistered()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath + @"\command");
            // The entry counts as registered only when the command subkey exists and its default
            // value is a non-empty string.
            var command = key?.GetValue(null) as string;
            return !string.IsNullOrEmpty(command);
        }
        catch
        {
            return false;
        }
    }

    public static bool Register()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                return false;
            }
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath)!;
            key.SetValue(null, "새 정리함 만들기 (BBoundry)");
            key.SetValue("Icon", exe);
            using RegistryKey command = key.CreateSubKey("command")!;
            // The executable path is quoted so that a path with spaces stays one argument.
            command.SetValue(null, $"\"{exe}\" {NewFenceArg}");
            return true;
        }
        catch
        {
            return false;
        }
    }

    // 이미 등록된 항목이면 경로(앱 갱신 시 exe 경로가 바뀔 수 있음)를 갱신.
    public static void EnsureFresh()
    {
        // Only rewrites an entry that already exists, pointing it at the current ProcessPath; it
        // never adds the menu by itself.
        if (IsRegistered())
        {
            Register();
        }
    }

    public static bool Unregister()
    {
        try
        {
            // With throwOnMissingSubKey false, an entry that is already absent also returns true.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
