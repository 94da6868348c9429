/*
 * Runs the WPF app as one instance per Windows user, builds a generic host from appsettings.json
 * and PELLAFEN_ environment variables, and shows the main window unless the app is launched with
 * --background. Global exception hooks pass crashes to an ICrashReporter taken from the host.
 * Startup and dispatcher failures then show an error box and exit with code -1. On exit the host
 * is stopped and disposed, the hooks are removed, and Dispose releases the instance mutex.
 */
using System.Windows;
using PellaFen.Application;
using PellaFen.Application.SystemServices;
using PellaFen.CloudFiles;
using PellaFen.GoogleDrive;
using PellaFen.Infrastructure;
using PellaFen.Sync;
using PellaFen.WindowsIntegration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace PellaFen;

public partial class App : System.Windows.Application, IDisposable
{
    /// <summary>
    /// Null until the host is built, so a failure before Build has no crash reporter to resolve and
    /// yields no report.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Kept for the whole process lifetime so that later launches by the same user find the name
    /// already taken; it is released in Dispose.
    /// </summary>
    private Mutex? _singleInstanceMutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The Local prefix scopes the name to the session, and the user name makes it per user, so
        // different users on one machine each get their own instance.
        var mutexName = @"Local\PellaFen-" + Environment.UserName;
        _singleInstanceMutex = new Mutex(initiallyOwned: true, mutexName, out var createdNew);
        // createdNew is false when another process already created this name, so this launch shows
        // a notice and shuts down without building the host.
        if (!createdNew)
        {
            MessageBox.Show("PellaFen sudah berjalan untuk pengguna Windows ini.", "PellaFen", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }
        // The hooks are added only after the single-instance check, so a duplicate launch never
        // registers them.
        DispatcherUnhandledException += HandleDispatcherUnhandledExceptionAsync;
        AppDomain.CurrentDomain.UnhandledException += HandleDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += HandleUnobservedTaskException;

        try
        {
            var builder = Host.CreateApplicationBuilder();
            // Removes the default sources, leaving only appsettings.json, which must exist, and
            // variables prefixed PELLAFEN_.
            builder.Configuration.Sources.Clear();
            builder.Configuration.SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json", optional: false, reloadOnChange: true).AddEnvironmentVariables("PELLAFEN_");
            // TrayIconService is registered as a singleton, and the hosted-service factory
            // resolves that same instance, so the host starts and stops the one object that other
            // code receives.
            builder.Services.AddPellaFenApplication().AddPellaFenInfrastructure(builder.Configuration).AddPellaFenCloudFiles().AddPellaFenSync().AddPellaFenGoogleDrive(builder.Configuration).AddPellaFenWindowsIntegration().AddTransient<PrivateFoldersWindow>().AddSingleton<MainWindow>().AddSingleton<TrayIconService>().AddHostedService(provider => provider.GetRequiredService<TrayIconService>());
            _host = builder.Build();
            // ConfigureAwait(true) resumes on the UI thread, which resolving and showing
            // MainWindow needs.
            await _host.StartAsync().ConfigureAwait(true);
            MainWindow = _host.Services.GetRequiredService<MainWindow>();
            // The --background argument is matched case-insensitively and leaves the window
            // hidden.
            if (!e.Args.Any(argument => string.Equals(argument, "--background", StringComparison.OrdinalIgnoreCase))) MainWindow.Show();
        }
        catch (Exception exception)
        {
            // If the host never built, the report is null and the message leaves out the report
            // line.
            var report = await TryReportCrashAsync(exception, "Startup").ConfigureAwait(true);
            MessageBox.Show("PellaFen tidak dapat dimulai." + (report is null ? string.Empty : $"\n\nLaporan: {report}"), "PellaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            // Hosted services get up to 10 seconds to stop before the host is disposed; the wait
            // is synchronous so that everything below runs before the process ends.
            _host.StopAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
            _host.Dispose();
        }
        DispatcherUnhandledException -= HandleDispatcherUnhandledExceptionAsync;
        AppDomain.CurrentDomain.UnhandledException -= HandleDomainUnhandledException;
        TaskScheduler.UnobservedTaskException -= HandleUnobservedTaskException;
        Dispose();
        base.OnExit(e);
    }

    private async void HandleDispatcherUnhandledExceptionAsync(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // The exception is marked handled before the first await, where WPF reads the flag, but
        // the app still shuts down with exit code -1.
        e.Handled = true;
        var report = await TryReportCrashAsync(e.Exception, "WPF Dispatcher").ConfigureAwait(true);
        MessageBox.Show("PellaFen mengalami kesalahan dan akan ditutup untuk melindungi data." + (report is null ? string.Empty : $"\n\nLaporan: {report}"), "PellaFen", MessageBoxButton.OK, MessageBoxImage.Error);
        Shutdown(-1);
    }

    private void HandleDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object, so non-Exception values are ignored; the report is
        // started without awaiting and may not finish before the process ends.
        if (e.ExceptionObject is Exception exception) _ = TryReportCrashAsync(exception, "AppDomain");
    }

    private void HandleUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // The report is started before SetObserved and is not awaited.
        _ = TryReportCrashAsync(e.Exception, "Unobserved Task");
        e.SetObserved();
    }

    private async Task<string?> TryReportCrashAsync(Exception exception, string source)
    {
        try
        {
            var reporter = _host?.Services.GetService<ICrashReporter>();
            // The callers show the reporter's returned string as the report reference, and a
            // missing reporter gives null.
            return reporter is null ? null : await reporter.ReportAsync(exception, source, CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
            // Any failure while resolving the reporter or reporting is swallowed, so crash
            // handling yields null instead of raising a second exception.
            return null;
        }
    }

    public void Dispose()
    {
        _singleInstanceMutex?.Dispose();
        // Clearing the field means a second call finds null and disposes nothing.
        _singleInstanceMutex = null;
        GC.SuppressFinalize(this);
    }
}
