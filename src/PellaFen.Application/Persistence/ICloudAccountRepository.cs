/*
 * Declares persistence for cloud accounts. An account is found by Guid or by provider plus subject
 * id, returns null when missing, and is written by upsert.
 */
using PellaFen.Domain;

namespace PellaFen.Application.Persistence;

public interface ICloudAccountRepository
{
    Task<CloudAccount?> GetAsync(Guid id, CancellationToken cancellationToken);

    Task<CloudAccount?> GetByProviderSubjectAsync(
        string provider,
        string subjectId,
        CancellationToken cancellationToken);

    Task UpsertAsync(CloudAccount account, CancellationToken cancellationToken);
}
