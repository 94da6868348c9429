/*
 * Declares the poll result, the job payload and the conflict exception used by remote sync.
 */
namespace PellaFen.Sync;

public sealed record RemoteSyncPollResult(Guid AccountId, int ChangesObserved, int JobsQueued, int ChangesIgnored, string Cursor);

public sealed record RemoteSyncJobPayload(string RemoteId, bool LocalChangeObserved, bool ForceCloud = false);

public sealed class RemoteSyncConflictException : Exception
{
    public RemoteSyncConflictException(string message) : base(message) { }
}
