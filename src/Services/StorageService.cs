/*
 * Stores AppState as indented JSON in fences.json under a data directory, by default a folder in
 * the user's roaming AppData. A save writes a temp file and swaps it in, and a failed load returns
 * a default state after copying the bad file aside. There are two kinds of backup: timestamped
 * copies made at each run and trimmed to a fixed count, and a single manual restore point.
 */
using System.IO;
using System.Text.Json;
using BBoundry.Models;

namespace BBoundry.Services;

public class StorageService
{
    public string DataDirectory { get; }
    public string DataFile { get; }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public StorageService(string? directoryOverride = null)
    {
        DataDirectory = directoryOverride
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenceLite");
        DataFile = Path.Combine(DataDirectory, "fences.json");
        // The folder is created up front so that later writes and backups can place files in it.
        Directory.CreateDirectory(DataDirectory);
    }

    public AppState Load()
    {
        try
        {
            if (!File.Exists(DataFile))
            {
                return CreateDefault();
            }
            string json = File.ReadAllText(DataFile);
            // A JSON "null" document deserializes to null and also yields the default state.
            return JsonSerializer.Deserialize<AppState>(json, JsonOptions) ?? CreateDefault();
        }
        catch
        {
            // A read or parse failure first copies the file to .corrupt, overwriting any earlier
            // copy, so the next save over it does not lose the contents.
            TryBackupCorrupt();
            return CreateDefault();
        }
    }

    public bool Save(AppState state)
    {
        try
        {
            string json = JsonSerializer.Serialize(state, JsonOptions);
            string temp = DataFile + ".tmp";
            // Writing to a temp file first keeps a half-written fences.json from replacing the
            // good one. File.Replace needs an existing target, so the first save moves the file
            // into place instead.
            File.WriteAllText(temp, json);
            if (File.Exists(DataFile))
            {
                File.Replace(temp, DataFile, null);
            }
            else
            {
                File.Move(temp, DataFile);
            }
            return true;
        }
        catch
        {
            // 저장 실패는 false로 알린다 (다음 변경 시 다시 저장됨).
            return false;
        }
    }

    // 실행마다 회전 백업(최대 5개).
    public void BackupRotating(int keep = 5)
    {
        try
        {
            if (!File.Exists(DataFile))
            {
                return;
            }
            string dir = Path.Combine(DataDirectory, "backups");
            Directory.CreateDirectory(dir);
            // The timestamp sorts by name, so ordering by name descending puts the newest first
            // and Skip(keep) leaves only older files to delete; with keep 5 and 7 files, the two
            // oldest go. Two starts within the same second write to the same name.
            string name = $"fences-{DateTime.Now:yyyyMMdd-HHmmss}.json";
            File.Copy(DataFile, Path.Combine(dir, name), true);
            var files = new DirectoryInfo(dir).GetFiles("fences-*.json")
                .OrderByDescending(f => f.Name)
                .Skip(keep);
            foreach (FileInfo f in files)
            {
                try
                {
                    f.Delete();
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    public string BackupFile => DataFile + ".backup";

    // 현재 배치(아이콘 위치 포함)를 복원 지점으로 저장.
    public bool BackupLayout()
    {
        try
        {
            if (!File.Exists(DataFile))
            {
                return false;
            }
            // The restore point is one file, and each call overwrites it.
            File.Copy(DataFile, BackupFile, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // 복원 지점으로 되돌림.
    public bool RestoreLayout()
    {
        try
        {
            if (!File.Exists(BackupFile))
            {
                return false;
            }
            // Only the file on disk changes; the in-memory state stays as it was until the caller
            // loads again.
            File.Copy(BackupFile, DataFile, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void TryBackupCorrupt()
    {
        try
        {
            if (File.Exists(DataFile))
            {
                File.Copy(DataFile, DataFile + ".corrupt", true);
            }
        }
        catch
        {
        }
    }

    private static AppState CreateDefault()
    {
        // The default state holds one starter fence at 160,160, sized 360 by 260.
        return new AppState
        {
            Fences = { new BBoundryData { Title = "내 정리함", Left = 160, Top = 160, Width = 360, Height = 260 } }
        };
    }
}
