/*
 * Runs as a hosted service that loads user preferences, takes the main window from the service
 * provider and places a notification-area icon with a context menu in front of it. Menu clicks and
 * double-clicks are sent to the WPF dispatcher to show the window, open the sync folder, start a
 * sync, pause or resume, or shut down. Window closing is intercepted so the window hides to the
 * tray, unless preferences turn that off or an exit set _exitRequested. The pause and resume items
 * are kept mutually exclusive from the runtime availability status, and StopAsync tears everything
 * down through Dispose.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using Wpf = System.Windows;
using WpfApplication = System.Windows.Application;
using System.Windows.Forms;
using PellaFen.Application.SystemServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace PellaFen;

public sealed class TrayIconService : IHostedService, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private NotifyIcon? _notifyIcon;
    private Icon? _applicationIcon;
    private MainWindow? _window;
    /// <summary>
    /// Set before Shutdown so the Closing event raised during shutdown lets the window close
    /// instead of hiding it.
    /// </summary>
    private bool _exitRequested;
    private ToolStripMenuItem? _pauseItem;
    private ToolStripMenuItem? _resumeItem;
    private IApplicationPreferencesService? _preferences;

    public TrayIconService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        _preferences = _serviceProvider.GetRequiredService<IApplicationPreferencesService>();
        // ConfigureAwait(true) resumes on the captured context, so the window and WinForms
        // controls below are created there.
        await _preferences.LoadAsync(cancellationToken).ConfigureAwait(true);

        _window = _serviceProvider.GetRequiredService<MainWindow>();
        // Subscribed here and removed in Dispose; the handler chooses between hiding and shutting
        // down.
        _window.Closing += HandleWindowClosing;

        ContextMenuStrip menu = new();
        menu.Items.Add("Buka PellaFen", null, (_, _) => ShowWindow());
        menu.Items.Add("Buka folder", null, (_, _) => OpenSyncFolder());
        // When _window is null the lambda returns a completed task, so the dispatcher still gets a
        // task to unwrap.
        menu.Items.Add("Sinkronkan sekarang", null, (_, _) => RunOnUiThread(() => _window?.SyncNowAsync() ?? Task.CompletedTask));
        menu.Items.Add(new ToolStripSeparator());
        // The cast relies on Items.Add(string, Image, EventHandler) returning the created
        // ToolStripMenuItem; both references are kept so RefreshPauseMenu can toggle Enabled.
        _pauseItem = (ToolStripMenuItem)menu.Items.Add("Jeda sinkronisasi", null, (_, _) => RunOnUiThread(() => SetPausedAsync(true)));
        _resumeItem = (ToolStripMenuItem)menu.Items.Add("Lanjutkan sinkronisasi", null, (_, _) => RunOnUiThread(() => SetPausedAsync(false)));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Lihat Activity", null, (_, _) => ShowWindow(1));
        menu.Items.Add("Settings", null, (_, _) => ShowWindow(3));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Keluar", null, (_, _) => ExitApplication());

        // Throws when the process path is unavailable; the SystemIcons fallback below only covers
        // a null returned by the extraction.
        _applicationIcon = Icon.ExtractAssociatedIcon(Environment.ProcessPath
            ?? throw new InvalidOperationException("Lokasi executable PellaFen tidak tersedia."));
        _notifyIcon = new NotifyIcon
        {
            Icon = _applicationIcon ?? SystemIcons.Application,
            Text = "PellaFen",
            Visible = true,
            ContextMenuStrip = menu
        };
        _notifyIcon.DoubleClick += (_, _) => ShowWindow();
        // Aligns the pause and resume items with the current paused status right at startup.
        RefreshPauseMenu();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each field is nulled after release, so a repeated call, such as StopAsync followed by
    /// disposal, releases nothing twice.
    /// </summary>
    public void Dispose()
    {
        if (_window is not null)
        {
            _window.Closing -= HandleWindowClosing;
            _window = null;
        }

        if (_notifyIcon is not null)
        {
            // Hiding before disposing removes the icon from the notification area at once.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        _applicationIcon?.Dispose();
        _applicationIcon = null;
        GC.SuppressFinalize(this);
    }

    private void HandleWindowClosing(object? sender, CancelEventArgs e)
    {
        // No interception during an exit or after Dispose has detached the window.
        if (_exitRequested || _window is null)
        {
            return;
        }

        // Only an explicit false shuts down; unloaded preferences or true fall through to hiding.
        if (_preferences?.Current.MinimizeToTray == false)
        {
            _exitRequested = true;
            WpfApplication.Current.Shutdown();
            return;
        }

        // Cancelling the close keeps the same window instance alive for ShowWindow to reuse.
        e.Cancel = true;
        _window.Hide();
        // Notifications count as enabled when preferences are missing.
        if (_preferences?.Current.NotificationsEnabled ?? true)
        {
            _notifyIcon?.ShowBalloonTip(
                2500,
                "PellaFen tetap aktif",
                "Sinkronisasi berjalan di system tray.",
                ToolTipIcon.Info);
        }
    }

    private void ShowWindow(int? tabIndex = null)
    {
        // Invoke blocks the caller until the window has been shown on the UI thread.
        WpfApplication.Current.Dispatcher.Invoke(() =>
        {
            if (_window is null)
                return;
            _window.Show();
            // A null index leaves the current section; the double-click passes none, while two
            // menu items pass 1 or 3 to ShowSection.
            if (tabIndex is int index)
            {
                _window.ShowSection(index);
            }
            if (_window.WindowState == Wpf.WindowState.Minimized)
                _window.WindowState = Wpf.WindowState.Normal;
            _window.Activate();
        });
    }

    private static void OpenSyncFolder()
    {
        // Creates the folder if absent, so explorer receives an existing path.
        Directory.CreateDirectory(MainWindow.SyncRootPath);
        Process.Start(new ProcessStartInfo("explorer.exe", MainWindow.SyncRootPath) { UseShellExecute = true });
    }

    private async Task SetPausedAsync(bool paused)
    {
        if (_window is not null)
        {
            // The window handles the pause itself when present; otherwise the availability service
            // is told directly.
            await _window.SetPausedAsync(paused).ConfigureAwait(true);
        }
        else
        {
            await _serviceProvider.GetRequiredService<IRuntimeAvailabilityService>().SetUserPausedAsync(paused, CancellationToken.None).ConfigureAwait(true);
        }

        // Re-reads Status.UserPaused from the service rather than using the requested value.
        RefreshPauseMenu();
        if (_notifyIcon is not null)
            _notifyIcon.Text = paused ? "PellaFen — Dijeda" : "PellaFen — Aktif";
    }

    private void RefreshPauseMenu()
    {
        bool paused = _serviceProvider.GetRequiredService<IRuntimeAvailabilityService>().Status.UserPaused;
        if (_pauseItem is not null)
            _pauseItem.Enabled = !paused;
        if (_resumeItem is not null)
            _resumeItem.Enabled = paused;
    }

    private static void RunOnUiThread(Func<Task> operation)
    {
        // InvokeAsync yields a DispatcherOperation wrapping the Task; Unwrap exposes the inner
        // task, which is discarded, making the menu click fire-and-forget.
        _ = WpfApplication.Current.Dispatcher.InvokeAsync(operation).Task.Unwrap();
    }

    private void ExitApplication()
    {
        WpfApplication.Current.Dispatcher.Invoke(() =>
        {
            // The flag is set first so HandleWindowClosing lets the window close during Shutdown.
            _exitRequested = true;
            WpfApplication.Current.Shutdown();
        });
    }
}
