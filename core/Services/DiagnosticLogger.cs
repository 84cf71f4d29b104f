namespace EvlaVio.Core.Services;

/// <summary>
/// Appends errors to diagnostic.log in the given folder (default %AppData%\VaultNX\logs). Logging
/// never throws: it also runs inside the crash handlers.
/// </summary>
public sealed class DiagnosticLogger(string? folder)
{
    private readonly string _path = Path.Combine(
        folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VaultNX", "logs"),
        "diagnostic.log");
    private readonly object _gate = new();

    public void WriteEmergencySync(string tag, Exception ex) => WriteEmergencySync($"[{tag}] {ex}");

    public void WriteEmergencySync(string message)
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { /* nowhere left to report it */ }
    }

    public Task LogErrorAsync(string message) => Task.Run(() => WriteEmergencySync("[ERROR] " + message));
}
