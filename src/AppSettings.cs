/*
 * Holds the three user settings as an immutable record, resolves a blank log path to a file beside
 * the program, checks a chosen log file before it is saved, and appends one-line timestamped
 * entries to that file.
 */
using System.Globalization;

namespace VpnDesk;

internal sealed record AppSettings(bool AutoReconnect = true, bool LogEnabled = false, string LogFile = "")
{
    public static string DefaultLogFile => Path.Combine(AppContext.BaseDirectory, "VpnDesk.log");
    public string LogPath => string.IsNullOrWhiteSpace(LogFile) ? DefaultLogFile : LogFile;

    public void ValidateLog()
    {
        if (!LogEnabled) return;
        if (!Path.IsPathFullyQualified(LogPath)) throw new ArgumentException("Для журнала требуется полный путь к файлу.");
        // Resolving dot segments first lets the path match the executable or the Prefs file; the
        // later Append open creates the file if missing and proves it is writable.
        string path = Path.GetFullPath(LogPath);
        if (string.Equals(path, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, LocalFiles.Prefs, StringComparison.OrdinalIgnoreCase)) {
            throw new ArgumentException("Для журнала требуется отдельный файл.");
        }
        using FileStream _ = File.Open(path, FileMode.Append, FileAccess.Write, FileShare.Read);
    }

    public void WriteLog(string message, Profile? profile = null)
    {
        if (!LogEnabled) return;
        string timestamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        string text = profile is null ? message : $"[{profile.Name}] {message}";
        // Line breaks become spaces, so "a\nb" is written as one line: the timestamp, two spaces,
        // then "a b".
        File.AppendAllText(LogPath, $"{timestamp}  {text.ReplaceLineEndings(" ")}{Environment.NewLine}");
    }
}
