namespace EvlaVio.Core.Models;

/// <summary>A file or folder in the vault index. Files keep their encrypted payload on the NAS under their Id.</summary>
public sealed class VaultEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>Null at the vault root.</summary>
    public string? ParentId { get; set; }
    public bool IsDirectory { get; set; }
    public bool IsFile => !IsDirectory;
    public long Size { get; set; }
    public DateTime ModifiedAt { get; set; }
    /// <summary>When the file was last uploaded or downloaded; Recent is ordered by it.</summary>
    public DateTime LastOpenedAt { get; set; }
    public string Extension => IsDirectory ? "" : Path.GetExtension(Name).ToLowerInvariant();
    public bool IsStarred { get; set; }
}
