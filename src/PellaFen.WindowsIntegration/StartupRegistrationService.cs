/*
 * Turns launch at logon on or off for the current user through a named value in the HKCU Run key,
 * and reports whether that value is set.
 */
using PellaFen.Application.SystemServices;
using Microsoft.Win32;

namespace PellaFen.WindowsIntegration;

public sealed class StartupRegistrationService : IStartupRegistrationService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PellaFen";

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            // Counts as enabled whenever the value is a non-blank string, whatever path it holds.
            return key?.GetValue(ValueName) is string value &&
                !string.IsNullOrWhiteSpace(value);
        }
    }

    public Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled)
        {
            var executable = Environment.ProcessPath ??
                throw new InvalidOperationException("Application executable path is unavailable.");
            // The path is quoted so spaces survive, and the background argument is passed. Any
            // earlier value is overwritten.
            key.SetValue(ValueName, $"\"{executable}\" --background", RegistryValueKind.String);
        }
        else
        {
            // Disabling when no value exists does not throw.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }

        return Task.CompletedTask;
    }
}
