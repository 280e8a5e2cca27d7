/*
 * Turns a file or folder path into a frozen WPF bitmap of its shell icon through SHGetFileInfo,
 * and caches the result for the life of the process. The cache key is the path in lower case, so
 * spellings that differ only in case share one entry. Failed lookups are cached as null too, so a
 * path that gave no icon is not tried again until Invalidate removes it.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Rect = System.Windows.Rect;

namespace BBoundry.Services;

public static class IconService
{
    private const uint SHGFI_ICON = 0x000000100;
    private const uint SHGFI_LARGEICON = 0x000000000;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;

    private static readonly ConcurrentDictionary<string, BitmapSource> Cache = new();

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
        ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public static BitmapSource? GetIcon(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        string key = path.ToLowerInvariant();
        if (Cache.TryGetValue(key, out BitmapSource? cached))
        {
            return cached;
        }
        BitmapSource? icon = ExtractIcon(path);
        // A null result is stored as well, and later calls return it through TryGetValue without
        // calling the shell again.
        Cache[key] = icon!;
        return icon;
    }

    private static BitmapSource? ExtractIcon(string path)
    {
        try
        {
            SHFILEINFO info = new();
            uint flags = SHGFI_ICON | SHGFI_LARGEICON | SHGFI_USEFILEATTRIBUTES;
            // With USEFILEATTRIBUTES, the shell judges a path only by these attributes and its
            // extension, so a path that does not exist still gets an icon for its type.
            uint attrs = FILE_ATTRIBUTE_NORMAL;
            if (Directory.Exists(path))
            {
                attrs = FILE_ATTRIBUTE_DIRECTORY;
            }
            // 파일/폴더 존재 여부를 무시하고 경로 기준으로 아이콘을 뽑음.
            // (USEFILEATTRIBUTES는 어떤 프로그램이 해당 확장자를 여는지 모르면 기본 문서 아이콘만 반환)
            // 실제 파일/폴더면 USEFILEATTRIBUTES를 제거해 실제 아이콘을 가져옴.
            if (File.Exists(path) || Directory.Exists(path))
            {
                flags &= ~SHGFI_USEFILEATTRIBUTES;
            }
            IntPtr result = SHGetFileInfo(path, attrs, ref info,
                (uint)Marshal.SizeOf(info), flags);
            // Returns null when the call fails or hands back no icon handle.
            if (result == IntPtr.Zero || info.hIcon == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                // The HICON is copied into a managed bitmap and frozen so it can be shared from
                // the cache. The finally block frees the native handle even when the conversion
                // throws.
                BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(
                    info.hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                DestroyIcon(info.hIcon);
            }
        }
        catch
        {
            return null;
        }
    }

    public static void Invalidate(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            // Uses the same lower-case key as GetIcon, so any casing of the path clears the entry.
            Cache.TryRemove(path.ToLowerInvariant(), out _);
        }
    }
}
