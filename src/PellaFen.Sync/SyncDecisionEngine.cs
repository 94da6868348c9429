namespace PellaFen.Sync;

/// <summary>
/// What RemoteToLocalJobProcessor observed for one item: whether it exists on each side, whether
/// the local copy changed since the last sync and whether the cloud copy differs from the last
/// synced one.
/// </summary>
public sealed record SyncObservation(bool ExistsLocally, bool ExistsRemotely, bool LocalModified, bool RemoteChanged);

public enum SyncDecision
{
    NoOp,
    ApplyRemote,
    UploadLocal,
    CreateConflict
}

public static class SyncDecisionEngine
{
    /// <summary>
    /// A change on both sides is a conflict; a change on one side wins; nothing on either side is
    /// a no-op. An item present on one side only counts as a change there.
    /// </summary>
    public static SyncDecision Decide(SyncObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        if (!observation.ExistsLocally && !observation.ExistsRemotely)
        {
            return SyncDecision.NoOp;
        }

        var remoteChanged = observation.RemoteChanged || (observation.ExistsRemotely && !observation.ExistsLocally && !observation.LocalModified);
        return (observation.LocalModified, remoteChanged) switch
        {
            (true, true) => SyncDecision.CreateConflict,
            (true, false) => SyncDecision.UploadLocal,
            (false, true) => SyncDecision.ApplyRemote,
            _ => SyncDecision.NoOp
        };
    }
}
