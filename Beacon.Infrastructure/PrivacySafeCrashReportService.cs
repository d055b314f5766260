/*
 * Writes an exception to a text file named after the local time in a configured directory,
 * creating the directory if needed, and returns the path. The file holds the exception type,
 * runtime and OS versions, and the stack trace after a regex pass that masks phone numbers, emails
 * and key-value secrets. The exception message is never written.
 */
using System.Text.RegularExpressions;

namespace Beacon.Infrastructure;

public sealed partial class PrivacySafeCrashReportService
{
    private readonly string _directory;

    public PrivacySafeCrashReportService(string directory) => _directory = directory;

    public async Task<string> WriteAsync(Exception exception, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, $"crash-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.txt");
        var stack = Scrub(exception.StackTrace ?? "Stack trace unavailable.");
        var text = $"WelriTia local crash report{Environment.NewLine}Time: {DateTimeOffset.Now:O}{Environment.NewLine}Exception type: {exception.GetType().FullName}{Environment.NewLine}Runtime: {Environment.Version}{Environment.NewLine}OS: {Environment.OSVersion}{Environment.NewLine}Private message content and exception messages are intentionally excluded.{Environment.NewLine}{Environment.NewLine}{stack}";
        await File.WriteAllTextAsync(path, text, cancellationToken);
        return path;
    }

    /// <summary>
    /// Phone masking runs first, then email, then secrets, so "password=555-123-4567" becomes
    /// "password=[redacted-phone]" and then "[redacted-secret]".
    /// </summary>
    private static string Scrub(string value) =>
        TokenRegex().Replace(EmailRegex().Replace(PhoneRegex().Replace(value, "[redacted-phone]"), "[redacted-email]"), "[redacted-secret]");

    [GeneratedRegex("\\b(?:\\+?1[-.\\s]?)?\\(?\\d{3}\\)?[-.\\s]\\d{3}[-.\\s]\\d{4}\\b")]
    private static partial Regex PhoneRegex();
    [GeneratedRegex("\\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}\\b", RegexOptions.IgnoreCase)]
    private static partial Regex EmailRegex();
    /// <summary>
    /// Masks the key together with everything after the separator up to the next whitespace.
    /// </summary>
    [GeneratedRegex("(?i)(?:token|secret|password|authorization)\\s*[:=]\\s*\\S+")]
    private static partial Regex TokenRegex();
}
