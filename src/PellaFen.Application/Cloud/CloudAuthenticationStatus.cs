/*
 * Holds a provider's sign-in state, with optional account details, token expiry and a message, as
 * an immutable record.
 */
using PellaFen.Domain;

namespace PellaFen.Application.Cloud;

/// <summary>Client authentication separated from provider logic.</summary>
public sealed record CloudAuthenticationStatus(
    string ProviderId,
    CloudAuthenticationState State,
    Guid? AccountId,
    string? DisplayName,
    string? Email,
    DateTimeOffset? AccessTokenExpiresUtc,
    string? SafeMessage)
{
    /// <summary>
    /// True only for Connected; every other state gives false.
    /// </summary>
    public bool IsConnected => State == CloudAuthenticationState.Connected;
}
