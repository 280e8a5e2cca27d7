namespace BBoundry.Models;

/// <summary>A file, folder or shortcut held by a fence.</summary>
public class BBoundryItem
{
    public string Name { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    // Where the item was moved in from; empty when it was only linked.
    public string OriginalPath { get; set; } = string.Empty;
}
