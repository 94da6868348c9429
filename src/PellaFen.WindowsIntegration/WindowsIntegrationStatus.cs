/*
 * Immutable record pairing a startup-registration flag with a description.
 */
namespace PellaFen.WindowsIntegration;

public sealed record WindowsIntegrationStatus(
    bool StartupRegistrationEnabled,
    string Description);
