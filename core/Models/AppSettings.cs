/*
 * Settings objects with their defaults, kept in settings.json. NasConnectionConfig describes one
 * NAS share, and AppSettings holds a list of them together with lock, startup, clipboard, hotkey
 * and licence options.
 */
namespace EvlaVio.Core.Models;

/// <summary>The contents of settings.json.</summary>
public sealed class AppSettings
{
    public List<NasConnectionConfig> Connections { get; set; } = new();
    public int AutoLockMinutes { get; set; } = 15;
    public bool StartWithWindows { get; set; } = true;
    public bool StartMinimized { get; set; } = true;
    public bool ClipboardClear { get; set; } = true;
    public int ClipboardClearSec { get; set; } = 30;
    /// <summary>
    /// It has no initializer, so it defaults to None, the first enum member.
    /// </summary>
    public DisguiseProfile DisguiseProfile { get; set; }
    public bool ShowTrayIcon { get; set; } = true;
    public string HotkeyBinding { get; set; } = "Ctrl+Shift+V";
    public string LicenseKey { get; set; } = "";
    /// <summary>
    /// Stored as free text, not as the LicenseStatus enum.
    /// </summary>
    public string LicenseStatus { get; set; } = "";
}

public sealed class NasConnectionConfig
{
    public string Host { get; set; } = "";
    public string ShareName { get; set; } = "";
    public string Username { get; set; } = "";
    public string Domain { get; set; } = "WORKGROUP";
    public string VaultRoot { get; set; } = "evlavio";
    /// <summary>
    /// 445 is the standard SMB port.
    /// </summary>
    public int Port { get; set; } = 445;
    /// <summary>DPAPI (CurrentUser) protected UTF-8 password; empty means no password.</summary>
    public byte[] EncryptedPassword { get; set; } = [];
    public string DisplayName { get; set; } = "";
}

public enum DisguiseProfile { None, SyncManager, SystemMonitor, BackupAgent, MediaLibrary }
