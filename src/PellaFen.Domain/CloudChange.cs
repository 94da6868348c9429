/*
 * Immutable record of one observed remote change; Item and PreviousParentId may be null.
 */
namespace PellaFen.Domain;

public sealed record CloudChange(
    CloudChangeType ChangeType,
    string RemoteId,
    string? PreviousParentId,
    CloudItem? Item,
    DateTimeOffset ObservedUtc);
