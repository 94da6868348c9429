namespace PellaFen.Application.Cloud;

/// <summary>Non-secret status for the local OAuth client configuration.</summary>
public sealed record OAuthClientConfigurationStatus(bool IsConfigured, bool RequiresRestart);
