/*
 * Moves items dropped from the desktop into a per-fence folder under the data directory's "store"
 * folder, and moves them back later. Errors come back as results rather than exceptions.
 * PlaceIntoFence leaves items that are not directly on a desktop where they are and marks that
 * with an empty original path, which RestoreFromFence then declines to act on. Name clashes are
 * settled with numbered names instead of overwriting, and a folder whose move fails with an
 * IOException across different drive roots is copied and then deleted.
 */
using System.IO;

namespace BBoundry.Services;

public class ItemMover
{
    private readonly string _storeRoot;

    public ItemMover(string dataDirectory)
    {
        _storeRoot = Path.Combine(dataDirectory, "store");
    }

    public static bool IsOnDesktop(string path)
    {
        try
        {
            // The parent folder is compared with the user and all-users desktop folders after
            // full-path normalization, ignoring case and trailing separators. A nested item such
            // as Desktop\A\b.txt does not count.
            string? parent = Path.GetDirectoryName(path.TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(parent))
            {
                return false;
            }
            string[] desktops =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            };
            return desktops.Any(d => PathEquals(parent, d));
        }
        catch
        {
            return false;
        }
    }

    // 드롭된 바탕화면 항목을 정리함 보관 폴더로 옮긴다.
    public (string NewPath, string OriginalPath) PlaceIntoFence(string source, string fenceId)
    {
        try
        {
            if (!IsOnDesktop(source))
            {
                // Returning the source with an empty original path means the item was not moved;
                // the catch below returns the same pair.
                return (source, string.Empty);
            }
            // The fence id is sanitized so it can be used as a folder name.
            string dir = Path.Combine(_storeRoot, Sanitize(fenceId));
            Directory.CreateDirectory(dir);
            string dest = UniquePath(Path.Combine(dir, Path.GetFileName(source.TrimEnd('\\', '/'))));
            MovePath(source, dest);
            return (dest, source);
        }
        catch
        {
            return (source, string.Empty);
        }
    }

    // 보관 중이던 항목을 원래 위치(바탕화면)로 되돌린다.
    public bool RestoreFromFence(string currentPath, string originalPath)
    {
        try
        {
            if (string.IsNullOrEmpty(originalPath))
            {
                return false;
            }
            if (!File.Exists(currentPath) && !Directory.Exists(currentPath))
            {
                return false;
            }
            string dest = originalPath;
            string? parent = Path.GetDirectoryName(dest);
            // If the original parent folder no longer exists, the item goes to the user's desktop
            // under its current name.
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
            {
                parent = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                dest = Path.Combine(parent, Path.GetFileName(currentPath.TrimEnd('\\', '/')));
            }
            // UniquePath keeps the move from landing on whatever now sits at the destination.
            dest = UniquePath(dest);
            MovePath(currentPath, dest);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void MovePath(string source, string dest)
    {
        if (Directory.Exists(source))
        {
            try
            {
                // Moving a folder to another volume throws IOException, so it falls back to copy
                // and delete. Any other failure, such as a file in use, is passed on untouched.
                Directory.Move(source, dest);
            }
            catch (IOException) when (!string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(dest), StringComparison.OrdinalIgnoreCase))
            {
                // 다른 볼륨이면 복사 후 삭제.
                CopyDirectory(source, dest);
                // The source is deleted only after CopyDirectory has finished without throwing.
                Directory.Delete(source, true);
            }
        }
        else
        {
            File.Move(source, dest);
        }
    }

    /// <summary>
    /// Copies files and then subfolders recursively, overwriting same-named files already at the
    /// destination.
    /// </summary>
    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (string file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
        }
        foreach (string dir in Directory.GetDirectories(source))
        {
            CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
        }
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }
        string dir = Path.GetDirectoryName(path) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // Tries "name (1).ext" up to "name (999).ext"; if all of them are taken, the original path
        // comes back unchanged. A folder named "My.Folder" becomes "My (1).Folder", because its
        // last dot part is treated as the extension.
        for (int i = 1; i < 1000; i++)
        {
            string candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        return path;
    }

    private static bool PathEquals(string a, string b)
    {
        return string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string Sanitize(string s)
    {
        // Each character that is invalid in a file name is replaced with '_'.
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            s = s.Replace(c, '_');
        }
        return s;
    }
}
