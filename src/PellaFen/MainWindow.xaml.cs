using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PellaFen.Application.Cloud;
using PellaFen.Application.SystemServices;
using PellaFen.Domain;
using PellaFen.Sync;

namespace PellaFen;

/// <summary>
/// The main window. Its constructor does no I/O, since with --background it is created and never
/// shown; data loads when it is shown. Closing is left to the tray.
/// </summary>
public partial class MainWindow : Window
{
    private readonly IServiceProvider _services;
    private readonly ICloudAuthenticationService _authenticationService;
    private readonly IProductDashboardService _dashboardService;
    private readonly ICloudToPlaceholderService _placeholderService;
    private readonly ICloudPinningService _pinningService;
    private readonly IConflictResolutionService _conflictService;
    private readonly IApplicationPreferencesService _preferencesService;
    private readonly IStartupRegistrationService _startupService;
    private readonly IGoogleOAuthConfigurationService _oauthConfigurationService;
    private readonly IUpdateService _updateService;
    private readonly IFoundationStatusService _foundationStatusService;
    private readonly IRuntimeAvailabilityService _runtimeAvailability;
    private Guid? _accountId;

    public MainWindow(
        IServiceProvider services,
        ICloudAuthenticationService authenticationService,
        IProductDashboardService dashboardService,
        ICloudToPlaceholderService placeholderService,
        ICloudPinningService pinningService,
        IConflictResolutionService conflictService,
        IApplicationPreferencesService preferencesService,
        IStartupRegistrationService startupService,
        IGoogleOAuthConfigurationService oauthConfigurationService,
        IUpdateService updateService,
        IFoundationStatusService foundationStatusService,
        IRuntimeAvailabilityService runtimeAvailability)
    {
        _services = services;
        _authenticationService = authenticationService;
        _dashboardService = dashboardService;
        _placeholderService = placeholderService;
        _pinningService = pinningService;
        _conflictService = conflictService;
        _preferencesService = preferencesService;
        _startupService = startupService;
        _oauthConfigurationService = oauthConfigurationService;
        _updateService = updateService;
        _foundationStatusService = foundationStatusService;
        _runtimeAvailability = runtimeAvailability;

        InitializeComponent();
        IsVisibleChanged += HandleVisibleChangedAsync;
    }

    /// <summary>
    /// The local folder every sync root of this program is projected into.
    /// </summary>
    public static string SyncRootPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PellaFen");

    /// <summary>
    /// Projects the connected account into the sync root; this creates the root the workers wait
    /// for.
    /// </summary>
    public Task SyncNowAsync() => RunAsync(async () =>
    {
        var accountId = await RequireAccountAsync();
        var result = await _placeholderService.ProjectAsync(new CloudProjectionRequest(accountId, SyncRootPath), CancellationToken.None);
        await RefreshAsync();
        SetStatus($"Sinkronisasi selesai: {result.PlaceholdersApplied} placeholder diperbarui, {result.RemovedItems} dihapus, {result.FailedItems} gagal.");
    });

    public void ShowSection(int index) => SectionTabs.SelectedIndex = index;

    public Task SetPausedAsync(bool paused) => RunAsync(async () =>
    {
        await _runtimeAvailability.SetUserPausedAsync(paused, CancellationToken.None);
        SetStatus(paused ? "Sinkronisasi dijeda." : "Sinkronisasi dilanjutkan.");
    });

    private async void HandleVisibleChangedAsync(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            await RunAsync(RefreshAsync);
        }
    }

    private async void HandleConnectAsync(object sender, RoutedEventArgs e) =>
        await RunAsync(async () => ShowAccount(await _authenticationService.ConnectAsync(CancellationToken.None)));

    private async void HandleReconnectAsync(object sender, RoutedEventArgs e) =>
        await RunAsync(async () => ShowAccount(await _authenticationService.ReconnectAsync(CancellationToken.None)));

    private async void HandleLogoutAsync(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await _authenticationService.LogoutAsync(CancellationToken.None);
        await RefreshAsync();
    });

    private async void HandleSyncNowAsync(object sender, RoutedEventArgs e) => await SyncNowAsync();

    private async void HandleKeepOnDeviceAsync(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var result = await _pinningService.AlwaysKeepOnDeviceAsync(await RequireAccountAsync(), CancellationToken.None);
        await RefreshAsync();
        SetStatus($"{result.FilesPinned} file disimpan di perangkat; {result.SkippedItems} dilewati.");
    });

    private async void HandleFreeUpSpaceAsync(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var result = await _pinningService.FreeUpSpaceAsync(await RequireAccountAsync(), CancellationToken.None);
        await RefreshAsync();
        SetStatus($"{result.FilesDehydrated} file dikosongkan ({result.LogicalBytesProcessed:N0} byte); {result.SkippedItems} dilewati.");
    });

    private void HandleOpenPrivateFolders(object sender, RoutedEventArgs e)
    {
        var window = _services.GetRequiredService<PrivateFoldersWindow>();
        window.Owner = this;
        window.Show();
    }

    private async void HandleRefreshAsync(object sender, RoutedEventArgs e) => await RunAsync(RefreshAsync);

    private async void HandleKeepLocalAsync(object sender, RoutedEventArgs e) => await ResolveSelectedAsync(ConflictResolution.KeepLocal);

    private async void HandleKeepCloudAsync(object sender, RoutedEventArgs e) => await ResolveSelectedAsync(ConflictResolution.KeepCloud);

    private async void HandleKeepBothAsync(object sender, RoutedEventArgs e) => await ResolveSelectedAsync(ConflictResolution.KeepBoth);

    private async void HandleSavePreferencesAsync(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await _preferencesService.SaveAsync(
            new ApplicationPreferences(MinimizeToTrayCheckBox.IsChecked == true, NotificationsCheckBox.IsChecked == true),
            CancellationToken.None);
        if (StartAtLoginCheckBox.IsChecked == true != _startupService.IsEnabled)
        {
            await _startupService.SetEnabledAsync(StartAtLoginCheckBox.IsChecked == true, CancellationToken.None);
        }

        SetStatus("Preferensi disimpan.");
    });

    private async void HandleSaveOAuthClientAsync(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await _oauthConfigurationService.SaveAsync(ClientIdTextBox.Text, ClientSecretPasswordBox.Password, CancellationToken.None);
        ClientSecretPasswordBox.Clear();
        await RefreshSettingsAsync();
        SetStatus("Google OAuth client disimpan; mulai ulang PellaFen untuk menerapkannya.");
    });

    private async void HandleClearOAuthClientAsync(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await _oauthConfigurationService.ClearAsync(CancellationToken.None);
        await RefreshSettingsAsync();
        SetStatus("Google OAuth client dihapus; mulai ulang PellaFen untuk menerapkannya.");
    });

    private async void HandleCheckUpdatesAsync(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var update = await _updateService.CheckAsync(CancellationToken.None);
        SetStatus(update.IsAvailable
            ? $"Versi {update.AvailableVersion} tersedia: {update.ReleaseUri}"
            : $"Tidak ada pembaruan; versi terpasang {update.CurrentVersion}.");
    });

    private Task ResolveSelectedAsync(ConflictResolution resolution) => RunAsync(async () =>
    {
        if (ConflictsListBox.SelectedItem is not ConflictChoice conflict)
        {
            SetStatus("Pilih konflik yang akan diselesaikan.");
            return;
        }

        var result = await _conflictService.ResolveAsync(await RequireAccountAsync(), conflict.Id, resolution, CancellationToken.None);
        await RefreshAsync();
        SetStatus(result.PreservedCopyPath is null
            ? $"Konflik '{result.LocalPath}' diselesaikan."
            : $"Konflik diselesaikan; salinan disimpan sebagai '{result.PreservedCopyPath}'.");
    });

    private async Task RefreshAsync()
    {
        // The settings load first, so they show even when the dashboard cannot.
        await RefreshSettingsAsync();
        var status = await _authenticationService.GetStatusAsync(CancellationToken.None);
        ShowAccount(status);
        DashboardListBox.Items.Clear();
        ActivityListBox.Items.Clear();
        ConflictsListBox.Items.Clear();
        if (_accountId is { } accountId)
        {
            var snapshot = await _dashboardService.GetSnapshotAsync(accountId, CancellationToken.None);
            foreach (var line in DescribeSnapshot(snapshot))
            {
                DashboardListBox.Items.Add(line);
            }

            foreach (var job in await _dashboardService.ListRecentActivityAsync(accountId, 100, CancellationToken.None))
            {
                ActivityListBox.Items.Add($"{job.UpdatedUtc.LocalDateTime:g} · {job.Operation} · {job.Status}" +
                    (job.LastError is null ? string.Empty : $" · {job.LastError}"));
            }

            foreach (var conflict in await _conflictService.ListAsync(accountId, CancellationToken.None))
            {
                ConflictsListBox.Items.Add(new ConflictChoice(conflict));
            }
        }
    }

    private async Task RefreshSettingsAsync()
    {
        var preferences = await _preferencesService.LoadAsync(CancellationToken.None);
        MinimizeToTrayCheckBox.IsChecked = preferences.MinimizeToTray;
        NotificationsCheckBox.IsChecked = preferences.NotificationsEnabled;
        StartAtLoginCheckBox.IsChecked = _startupService.IsEnabled;
        var oauth = await _oauthConfigurationService.GetStatusAsync(CancellationToken.None);
        OAuthStatusText.Text = oauth.IsConfigured ? "Client tersimpan." : oauth.RequiresRestart ? "Client tersimpan tidak valid." : "Belum ada client tersimpan.";
        var foundation = await _foundationStatusService.GetStatusAsync(CancellationToken.None);
        FoundationText.Text = $"Database {(foundation.DatabaseReady ? "siap" : "belum siap")}, skema versi {foundation.DatabaseSchemaVersion}\n{foundation.DatabasePath}";
    }

    private static IEnumerable<string> DescribeSnapshot(ProductDashboardSnapshot snapshot)
    {
        yield return $"Folder lokal: {snapshot.LocalPath}";
        yield return $"{snapshot.Files} file, {snapshot.Folders} folder; {snapshot.CloudLogicalBytes:N0} byte di cloud, {snapshot.OfflineLogicalBytes:N0} byte offline";
        yield return $"{snapshot.CloudOnlyItems} hanya di cloud, {snapshot.PinnedItems} selalu di perangkat";
        yield return $"Antrean: {snapshot.Jobs.Active} aktif, {snapshot.Jobs.Failed} gagal, {snapshot.Jobs.Succeeded} selesai";
        yield return $"{snapshot.UnresolvedConflicts} konflik, {snapshot.AccessWarnings} peringatan akses";
        yield return snapshot.Runtime.Ready ? "Sinkronisasi aktif" : snapshot.Runtime.UserPaused ? "Sinkronisasi dijeda" : "Menunggu jaringan";
    }

    private void ShowAccount(CloudAuthenticationStatus status)
    {
        _accountId = status.IsConnected ? status.AccountId : null;
        AccountText.Text = status.State switch
        {
            CloudAuthenticationState.Connected => $"Terhubung: {status.DisplayName} ({status.Email})",
            CloudAuthenticationState.NotConfigured => status.SafeMessage ?? "Google OAuth client belum dikonfigurasi.",
            CloudAuthenticationState.ReconnectRequired => status.SafeMessage ?? "Hubungkan kembali akun Google.",
            _ => "Belum terhubung ke Google Drive."
        };
    }

    private async Task<Guid> RequireAccountAsync()
    {
        if (_accountId is null)
        {
            ShowAccount(await _authenticationService.GetStatusAsync(CancellationToken.None));
        }

        return _accountId ?? throw new InvalidOperationException("Hubungkan akun Google terlebih dahulu.");
    }

    /// <summary>
    /// Any exception from the operation is shown in the status line, so an async void handler never
    /// lets it escape.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        try
        {
            await operation();
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message);
        }
    }

    private void SetStatus(string message) => StatusText.Text = message;

    private sealed class ConflictChoice(SyncConflict conflict)
    {
        public Guid Id { get; } = conflict.Id;

        public string DisplayName { get; } = $"{conflict.LocalPath} · {conflict.ConflictType} · {conflict.DetectedUtc.LocalDateTime:g}";
    }
}
