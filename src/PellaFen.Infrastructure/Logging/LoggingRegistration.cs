using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PellaFen.Application.SystemServices;
using PellaFen.Infrastructure.Configuration;
using PellaFen.Infrastructure.Foundation;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace PellaFen.Infrastructure.Logging;

public static class LoggingRegistration
{
    /// <summary>
    /// Log files under LogsDirectory, rolled at FileSizeLimitBytes with RetainedFileCountLimit files
    /// kept; every message, property and exception passes the redactor first.
    /// </summary>
    public static IServiceCollection AddPellaFenLogging(this IServiceCollection services)
    {
        services.AddSingleton<ILoggerProvider>(provider =>
        {
            var paths = provider.GetRequiredService<IAppDataPaths>();
            var options = provider.GetRequiredService<IOptions<PellaFenOptions>>().Value.Logging;
            paths.EnsureCreated();
            var logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .Enrich.With(new RedactingEnricher(provider.GetRequiredService<ISensitiveDataRedactor>()))
                .WriteTo.File(
                    Path.Combine(paths.LogsDirectory, "pellafen-.log"),
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: options.FileSizeLimitBytes,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: options.RetainedFileCountLimit,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {RedactedMessage}{NewLine}{RedactedException}")
                .CreateLogger();
            return new Serilog.Extensions.Logging.SerilogLoggerProvider(logger, dispose: true);
        });
        return services;
    }

    private sealed class RedactingEnricher : ILogEventEnricher
    {
        private readonly ISensitiveDataRedactor _redactor;

        public RedactingEnricher(ISensitiveDataRedactor redactor)
        {
            _redactor = redactor;
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            foreach (var property in logEvent.Properties.ToArray())
            {
                if (_redactor.IsSensitiveProperty(property.Key))
                {
                    logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty(property.Key, SensitiveDataRedactor.Mask));
                }
            }

            logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("RedactedMessage", _redactor.Redact(logEvent.RenderMessage())));
            if (logEvent.Exception is not null)
            {
                logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("RedactedException", _redactor.Redact(logEvent.Exception.ToString()) + Environment.NewLine));
            }
        }
    }
}
