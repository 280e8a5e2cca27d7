namespace BBoundry.Models;

/// <summary>Everything saved in fences.json.</summary>
public class AppState
{
    public List<BBoundryData> Fences { get; set; } = new();

    public bool Locked { get; set; }

    /// <summary>
    /// A new state, and so a first run, has quick hide on.
    /// </summary>
    public bool QuickHideEnabled { get; set; } = true;

    public bool DesktopMenuInstalled { get; set; }
}
