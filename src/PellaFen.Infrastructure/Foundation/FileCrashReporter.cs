using System.Globalization;
using System.Text;
using PellaFen.Application.SystemServices;

namespace PellaFen.Infrastructure.Foundation;

/// <summary>
/// Writes a redacted crash report under LogsDirectory and returns its file name. It needs neither
/// validated options nor the database, and the file is written before the first await, so a
/// caller that does not wait still gets its report.
/// </summary>
public sealed class FileCrashReporter : ICrashReporter
{
    private readonly IAppDataPaths _paths;
    private readonly ISensitiveDataRedactor _redactor;
    private readonly TimeProvider _timeProvider;

    public FileCrashReporter(IAppDataPaths paths, ISensitiveDataRedactor redactor, TimeProvider timeProvider)
    {
        _paths = paths;
        _redactor = redactor;
        _timeProvider = timeProvider;
    }

    public Task<string> ReportAsync(Exception exception, string source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var now = _timeProvider.GetUtcNow();
        var name = string.Create(
            CultureInfo.InvariantCulture,
            $"crash-{now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.txt");
        var report = new StringBuilder()
            .AppendLine(CultureInfo.InvariantCulture, $"Time (UTC): {now:O}")
            .AppendLine(CultureInfo.InvariantCulture, $"Source: {source}")
            .AppendLine(CultureInfo.InvariantCulture, $"Version: {typeof(FileCrashReporter).Assembly.GetName().Version}")
            .AppendLine(CultureInfo.InvariantCulture, $"OS: {Environment.OSVersion}")
            .AppendLine()
            .Append(exception)
            .ToString();

        Directory.CreateDirectory(_paths.LogsDirectory);
        File.WriteAllText(Path.Combine(_paths.LogsDirectory, name), _redactor.Redact(report), Encoding.UTF8);
        return Task.FromResult(name);
    }
}
