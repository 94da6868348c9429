/*
 * Carries the account, folder name and role-bearing members needed to create a private folder.
 */
namespace PellaFen.Domain;

public sealed record PrivateFolderMember(string Email, CloudPermissionRole Role);

public sealed record CreatePrivateFolderRequest(
    Guid AccountId,
    string Name,
    IReadOnlyList<PrivateFolderMember> Members);
