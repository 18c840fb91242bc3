/*
 * Keeps a bounded in-memory log of timestamped lines and, when enabled, appends them to daily
 * files in a configurable directory. Files that grow too large are rotated, and the oldest beyond
 * a retention count are deleted. Every public entry point ends in Write, which formats one line
 * and then, under a single lock, trims the memory queue and writes the file. Because of this,
 * lines from concurrent threads never interleave. File errors are swallowed, and the memory log
 * still keeps the line.
 */
using System.Globalization;
using System.Text;

namespace Nfc.Core.Diagnostics;

public sealed class AppLog
{
    public const long DefaultMaxFileBytes = 5 * 1024 * 1024;
    public const int DefaultMaxRetainedFiles = 10;
    public const int DefaultMemoryLines = 500;

    private readonly Lock _lock = new();
    private readonly Queue<string> _memory = new();
    private readonly int _maxMemoryLines;
    private readonly long _maxFileBytes;
    private readonly int _maxRetainedFiles;

    private string _directory;
    private bool _fileEnabled;

    /// <summary>
    /// Limits are clamped to floors: a file size under 1024 bytes becomes 1024, retention under 1
    /// becomes 1, and fewer than 20 memory lines becomes 20.
    /// </summary>
    public AppLog(string? directory = null, long maxFileBytes = DefaultMaxFileBytes,
        int maxRetainedFiles = DefaultMaxRetainedFiles, int maxMemoryLines = DefaultMemoryLines,
        bool fileEnabled = false)
    {
        _directory = NormalizeDirectory(directory);
        _maxFileBytes = Math.Max(1024, maxFileBytes);
        _maxRetainedFiles = Math.Max(1, maxRetainedFiles);
        _maxMemoryLines = Math.Max(20, maxMemoryLines);
        _fileEnabled = fileEnabled;
    }

    /// <summary>Kopīgais lietotnes reģistrētājs.</summary>
    public static AppLog Shared { get; } = new(DefaultDirectory);

    /// <summary>Noklusējuma mape: %APPDATA%\NfcTagCreatorStudio\logs (Linux/Mac — ~/.config/...).</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NfcTagCreatorStudio", "logs");

    /// <summary>Aktīvā mape (pēdējā pieņemtā konfigurācija).</summary>
    public string Directory { get { lock (_lock) return _directory; } }

    /// <summary>Vai faila žurnāls pašlaik ir ieslēgts.</summary>
    public bool IsFileEnabled { get { lock (_lock) return _fileEnabled; } }

    /// <summary>Maina ierakstu mapi dzīvā.</summary>
    public void ConfigureDirectory(string? customDirectory)
    {
        lock (_lock)
            _directory = NormalizeDirectory(customDirectory);
    }

    /// <summary>Ieslēdz/izslēdz ierakstīšanu failā. Atmiņas žurnāls strādā vienmēr.</summary>
    public void EnableFileLogging(bool enabled)
    {
        lock (_lock)
            _fileEnabled = enabled;
    }

    /// <summary>
    /// Null, empty or whitespace falls back to DefaultDirectory; anything else is trimmed and left
    /// unchecked until the next file write creates it.
    /// </summary>
    public static string NormalizeDirectory(string? customDirectory)
        => string.IsNullOrWhiteSpace(customDirectory) ? DefaultDirectory : customDirectory.Trim();

    public void Info(string category, string message) => Write("INF", category, message);
    public void Warn(string category, string message) => Write("WRN", category, message);

    public void Error(string category, string message, Exception? ex = null)
        => Write("ERR", category, ex is null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}");

    /// <summary>
    /// Each optional part is left out when it is empty: a missing status word, a non-positive
    /// duration or a missing description. The duration uses invariant formatting, so 12.345 renders
    /// as " (12.3 ms)". The reader name becomes the category.
    /// </summary>
    public void Apdu(ApduLogEntry entry)
    {
        var status = string.IsNullOrEmpty(entry.StatusWord) ? "" : $" [SW={entry.StatusWord}]";
        var duration = entry.DurationMs > 0 ? string.Create(CultureInfo.InvariantCulture, $" ({entry.DurationMs:F1} ms)") : "";
        var note = string.IsNullOrEmpty(entry.Description) ? "" : " # " + entry.Description;
        Write("APDU", entry.ReaderName, $"{entry.KindText} {entry.ExchangeText}{status}{duration}{note}", entry.Time);
    }

    public void Write(string level, string category, string message, DateTime? timestamp = null)
    {
        var now = timestamp ?? DateTime.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}";
        lock (_lock)
        {
            // Evicting before enqueueing keeps the queue at or below the line limit, with the
            // oldest lines dropped first.
            while (_memory.Count >= _maxMemoryLines)
                _memory.Dequeue();
            _memory.Enqueue(line);
            if (_fileEnabled)
                WriteToFileLocked(now, line);
        }
    }

    /// <summary>Visu atmiņā žurnālā esošo rindu (ar laiku, kategoriju) snapshot kopija.</summary>
    public IReadOnlyList<string> Snapshot()
    {
        lock (_lock)
            return _memory.ToArray();
    }

    /// <summary>
    /// Builds from a snapshot, so the lock is not held while building; a maxLines below 1 still
    /// returns the last line.
    /// </summary>
    public string FormatRecent(int maxLines = 200)
    {
        var lines = Snapshot();
        var sb = new StringBuilder();
        foreach (var line in lines.TakeLast(Math.Max(1, maxLines)))
            sb.AppendLine(line);
        return sb.ToString();
    }

    /// <summary>
    /// Must run under _lock. The file is named ntcs-yyyyMMdd.log after the line's own timestamp.
    /// </summary>
    private void WriteToFileLocked(DateTime now, string line)
    {
        try
        {
            System.IO.Directory.CreateDirectory(_directory);
            var baseName = $"ntcs-{now:yyyyMMdd}";
            var file = System.IO.Path.Combine(_directory, baseName + ".log");
            var info = new FileInfo(file);
            // Size is checked before appending, so a file can exceed the limit by one line and is
            // rotated on the next write.
            if (info.Exists && info.Length >= _maxFileBytes)
                RotateOversizedFile(baseName, file);
            File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
            CleanupOldFiles();
        }
        catch
        {
            // Žurnāla kļūdas nedrīkst apturēt pašu programmu.
        }
    }

    /// <summary>
    /// Moves the full file to the first unused name from .1.log to .99.log; when all 99 exist,
    /// .99.log is overwritten, and the next append starts a fresh base file.
    /// </summary>
    private void RotateOversizedFile(string baseName, string currentPath)
    {
        for (var n = 1; n <= 99; n++)
        {
            var candidate = System.IO.Path.Combine(_directory, $"{baseName}.{n}.log");
            if (!File.Exists(candidate))
            {
                File.Move(currentPath, candidate);
                return;
            }
        }
        File.Move(currentPath, System.IO.Path.Combine(_directory, baseName + ".99.log"), overwrite: true);
    }

    private void CleanupOldFiles()
    {
        // Runs after every appended line. Rotated and current files both match the pattern, so
        // they share one retention count. The newest by last write time are kept, with the name
        // breaking ties, and failed deletes are ignored.
        var files = new DirectoryInfo(_directory).GetFiles("ntcs-*.log")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ThenByDescending(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Skip(_maxRetainedFiles)
            .ToArray();
        foreach (var file in files)
        {
            try { file.Delete(); }
            catch { }
        }
    }
}
