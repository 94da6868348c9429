/*
 * Declares sign-in handling for one provider, identified by ProviderId: status queries, connect,
 * reconnect and logout, each reporting a CloudAuthenticationStatus.
 */
namespace PellaFen.Application.Cloud;

public interface ICloudAuthenticationService
{
    string ProviderId { get; }

    Task<CloudAuthenticationStatus> GetStatusAsync(CancellationToken cancellationToken);

    Task<CloudAuthenticationStatus> ConnectAsync(CancellationToken cancellationToken);

    Task<CloudAuthenticationStatus> ReconnectAsync(CancellationToken cancellationToken);

    Task LogoutAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The values are explicit numbers, so a stored integer keeps its meaning even if the members are
/// reordered.
/// </summary>
public enum CloudAuthenticationState
{
    NotConfigured = 0,

    Disconnected = 1,

    Connected = 2,

    ReconnectRequired = 3
}
