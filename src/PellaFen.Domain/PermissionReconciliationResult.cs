/*
 * Immutable record of per-account counts produced by one permission reconciliation pass.
 */
namespace PellaFen.Domain;

public sealed record PermissionReconciliationResult(
    Guid AccountId,
    int FoldersChecked,
    int AccessRevoked,
    int RolesChanged,
    int NamespaceItemsRemoved,
    int UnsyncedItemsPreserved,
    int VerificationFailures);
