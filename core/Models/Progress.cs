/*
 * Progress types: a per-file percentage record, a lock-guarded accumulator for folder transfers,
 * and the lists that an integrity check fills.
 */
namespace EvlaVio.Core.Models;

public sealed record TransferProgress(string FileName, double Percentage);

/// <summary>Progress of a folder transfer, written by the worker and polled by the UI.</summary>
public sealed class BulkTransferProgress
{
    /// <summary>
    /// Every member locks this object, so the worker and the polling UI never see counters half
    /// updated.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<(string FileName, string Error)> _failures = new();
    private long _totalBytes, _doneBytes;
    private int _filesTotal, _filesCompleted;
    private string _currentFileName = "";

    /// <summary>
    /// Stays 0 until Start sets a positive byte total, which avoids dividing by zero for an empty
    /// folder. For example, 512 of 2048 bytes gives 25.0.
    /// </summary>
    public double PercentBytes { get { lock (_gate) return _totalBytes > 0 ? _doneBytes * 100.0 / _totalBytes : 0; } }
    public string CurrentFileName { get { lock (_gate) return _currentFileName; } }
    public int FilesCompleted { get { lock (_gate) return _filesCompleted; } }
    public string StatusLine { get { lock (_gate) return $"{_filesCompleted} of {_filesTotal} file(s), {_failures.Count} failed"; } }
    /// <summary>
    /// Returns a copy, so the UI can enumerate it while the worker keeps adding failures.
    /// </summary>
    public IReadOnlyList<(string FileName, string Error)> Failures { get { lock (_gate) return _failures.ToList(); } }

    internal void Start(int files, long bytes) { lock (_gate) { _filesTotal = files; _totalBytes = bytes; } }
    internal void BeginFile(string name) { lock (_gate) _currentFileName = name; }
    internal void AddBytes(long delta) { lock (_gate) _doneBytes += delta; }
    internal void FileCompleted() { lock (_gate) _filesCompleted++; }
    internal void FileFailed(string name, string error) { lock (_gate) _failures.Add((name, error)); }
}

public sealed class IntegrityReport
{
    public List<string> MissingOnNas { get; } = new();
    public List<string> UnknownOnNas { get; } = new();
    public List<string> CorruptedFiles { get; } = new();
    /// <summary>
    /// Clean only when all three lists are empty.
    /// </summary>
    public bool IsClean => MissingOnNas.Count == 0 && UnknownOnNas.Count == 0 && CorruptedFiles.Count == 0;
}
