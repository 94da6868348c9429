/*
 * Declares an add-only sink for AccessAuditRecord entries. It has no read or delete members.
 */
using PellaFen.Domain;

namespace PellaFen.Application.Persistence;

public interface IAccessAuditRepository
{
    Task AddAsync(AccessAuditRecord record, CancellationToken cancellationToken);
}
