using System.Text.Json;
using PellaFen.Application.Persistence;
using PellaFen.Application.SystemServices;

namespace PellaFen.Infrastructure.Foundation;

/// <summary>
/// Keeps the preferences as JSON in the settings table; minimize to tray and notifications are on
/// until the user saves otherwise.
/// </summary>
public sealed class ApplicationPreferencesService : IApplicationPreferencesService
{
    public const string SettingKey = "app.preferences";

    private readonly ISettingsRepository _settings;

    public ApplicationPreferencesService(ISettingsRepository settings)
    {
        _settings = settings;
    }

    public ApplicationPreferences Current { get; private set; } = new(MinimizeToTray: true, NotificationsEnabled: true);

    public async Task<ApplicationPreferences> LoadAsync(CancellationToken cancellationToken)
    {
        var stored = await _settings.GetAsync(SettingKey, cancellationToken).ConfigureAwait(false);
        if (stored is not null)
        {
            Current = JsonSerializer.Deserialize<ApplicationPreferences>(stored) ?? Current;
        }

        return Current;
    }

    public async Task SaveAsync(ApplicationPreferences preferences, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        await _settings.SetAsync(SettingKey, JsonSerializer.Serialize(preferences), cancellationToken).ConfigureAwait(false);
        Current = preferences;
    }
}
