using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace BBoundry.Services;

/// <summary>
/// Checks the update feed once at start. The feed's address comes only from the
/// BBOUNDRY_UPDATE_URL setting; without it nothing is checked.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // Feed: { "version": "1.1.0", "installer": "setup.exe" }; the installer address may be relative to the feed.
    public static Task CheckAndUpdateAsync(Action<string> notify, Action requestExit)
    {
        string? feed = Environment.GetEnvironmentVariable("BBOUNDRY_UPDATE_URL");
        if (string.IsNullOrWhiteSpace(feed))
        {
            return Task.CompletedTask;
        }
        return Task.Run(async () =>
        {
            try
            {
                Uri feedUri = new(feed);
                using JsonDocument doc = JsonDocument.Parse(await Http.GetStringAsync(feedUri));
                var latest = Version.Parse(doc.RootElement.GetProperty("version").GetString()!);
                Version current = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);
                if (latest <= current)
                {
                    return;
                }
                notify($"새 버전 {latest}이(가) 있습니다. 설치를 시작합니다.");
                Uri installerUri = new(feedUri, doc.RootElement.GetProperty("installer").GetString());
                string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(installerUri.LocalPath));
                await File.WriteAllBytesAsync(path, await Http.GetByteArrayAsync(installerUri));
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                // The app steps aside so the installer can replace it.
                requestExit();
            }
            catch
            {
                // 업데이트 실패는 무시하고 계속 실행.
            }
        });
    }
}
