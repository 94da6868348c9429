/*
 * Declares string state scoped by account, provider and key. GetAsync returns a nullable string,
 * and SetAsync takes the update time from the caller.
 */
namespace PellaFen.Application.Persistence;

public interface IProviderStateRepository
{
    Task<string?> GetAsync(
        Guid accountId,
        string provider,
        string stateKey,
        CancellationToken cancellationToken);

    Task SetAsync(
        Guid accountId,
        string provider,
        string stateKey,
        string stateValue,
        DateTimeOffset updatedUtc,
        CancellationToken cancellationToken);
}
