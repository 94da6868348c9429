/*
 * Immutable record of two user flags: minimizing to tray and enabling notifications.
 */
namespace PellaFen.Application.SystemServices;

public sealed record ApplicationPreferences(
    bool MinimizeToTray,
    bool NotificationsEnabled);
