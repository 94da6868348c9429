/*
 * Tracks in-flight transfers per item so other code can cancel them or stop new ones from
 * starting. Begin hands out a lease whose token links the caller's token to one the registry can
 * cancel. The registry keeps leases in a per-item set under one lock until each lease's Dispose
 * calls back into Release. Cancel stops leases of one kind; BlockAndCancel stops all of them and
 * also rejects new Begin calls for the items until Allow lifts the block.
 */
using System.Collections.Concurrent;
using PellaFen.Domain;

namespace PellaFen.Sync;

public enum ActiveTransferKind
{
    Hydration,
    CloudMutation
}

/// <summary>
/// One registered transfer. Token ends when the caller's token does or when the registry cancels
/// it; disposing removes the registration.
/// </summary>
public sealed class ActiveTransferLease : IDisposable
{
    private readonly CancellationTokenSource _cancellation;
    private readonly Action<ActiveTransferLease> _release;
    private int _disposed;

    internal ActiveTransferLease(Guid itemId, ActiveTransferKind kind, CancellationToken linkedToken, Action<ActiveTransferLease> release)
    {
        ItemId = itemId;
        Kind = kind;
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(linkedToken);
        _release = release;
    }

    public Guid ItemId { get; }

    public ActiveTransferKind Kind { get; }

    public CancellationToken Token => _cancellation.Token;

    /// <summary>
    /// Throws the registry's cancellation when the lease was cancelled.
    /// </summary>
    public void ThrowIfCancelled()
    {
        // True when either the caller's token or the registry has cancelled; both cases throw with
        // the registry's message.
        if (_cancellation.IsCancellationRequested)
        {
            throw new OperationCanceledException(ActiveTransferRegistry.CancelledMessage, _cancellation.Token);
        }
    }

    internal void Cancel() => _cancellation.Cancel();

    public void Dispose()
    {
        // Only the first Dispose releases the lease. The registration is removed before the token
        // source is disposed.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _release(this);
            _cancellation.Dispose();
        }
    }
}

public sealed class ActiveTransferRegistry : IActiveTransferRegistry
{
    internal const string CancelledMessage = "Transfer cancelled.";

    private readonly object _gate = new();
    /// <summary>
    /// A set per item, because several leases of either kind can be active for the same item at
    /// once; leases compare by reference.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<ActiveTransferLease>> _active = new();
    /// <summary>
    /// Items for which Begin throws until Allow removes them.
    /// </summary>
    private readonly HashSet<Guid> _blocked = new();

    public ActiveTransferLease Begin(Guid itemId, ActiveTransferKind kind, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A blocked item fails at once with an OperationCanceledException that carries no
            // token.
            if (_blocked.Contains(itemId))
            {
                throw new OperationCanceledException(CancelledMessage);
            }

            var lease = new ActiveTransferLease(itemId, kind, cancellationToken, Release);
            if (!_active.TryGetValue(itemId, out var leases))
            {
                _active[itemId] = leases = [];
            }

            leases.Add(lease);
            return lease;
        }
    }

    /// <summary>
    /// Only the five remote-changing operations get a lease, with no caller token, so only the
    /// registry can cancel it. Every other operation gets null and is not tracked.
    /// </summary>
    public ActiveTransferLease? TryBegin(Guid itemId, SyncJobOperation operation) =>
        operation is SyncJobOperation.Upload or SyncJobOperation.UpdateRemote or SyncJobOperation.DeleteRemote
            or SyncJobOperation.RenameRemote or SyncJobOperation.MoveRemote
            ? Begin(itemId, ActiveTransferKind.CloudMutation, CancellationToken.None)
            : null;

    public void Cancel(IReadOnlyCollection<Guid> itemIds, ActiveTransferKind kind)
    {
        foreach (var lease in Snapshot(itemIds).Where(lease => lease.Kind == kind))
        {
            lease.Cancel();
        }
    }

    public void BlockAndCancel(IReadOnlyCollection<Guid> itemIds)
    {
        lock (_gate)
        {
            // The block is recorded before the snapshot is taken. Once it is set, no Begin for
            // these items can succeed, so the snapshot holds every lease that can still run.
            _blocked.UnionWith(itemIds);
        }

        // Leases are cancelled outside the lock, because Cancel runs registered callbacks
        // synchronously; this keeps those callbacks from running while _gate is held.
        foreach (var lease in Snapshot(itemIds))
        {
            lease.Cancel();
        }
    }

    /// <summary>
    /// Lifts the block only; leases cancelled earlier stay cancelled.
    /// </summary>
    public void Allow(IReadOnlyCollection<Guid> itemIds)
    {
        lock (_gate)
        {
            _blocked.ExceptWith(itemIds);
        }
    }

    private ActiveTransferLease[] Snapshot(IReadOnlyCollection<Guid> itemIds)
    {
        lock (_gate)
        {
            // Copied to an array so callers can iterate without holding the lock; ids with no
            // active leases add nothing.
            return itemIds.SelectMany(id => _active.GetValueOrDefault(id) ?? []).ToArray();
        }
    }

    private void Release(ActiveTransferLease lease)
    {
        lock (_gate)
        {
            // An item's set is dropped when its last lease leaves, so _active holds only items
            // with live leases.
            if (_active.TryGetValue(lease.ItemId, out var leases) && leases.Remove(lease) && leases.Count == 0)
            {
                _active.Remove(lease.ItemId);
            }
        }
    }
}

/// <summary>
/// A read stream that ends with OperationCanceledException("Transfer cancelled.") once its lease
/// is cancelled, and releases the lease when disposed.
/// </summary>
public sealed class RevocableReadStream(Stream inner, ActiveTransferLease lease) : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => inner.Length;

    public override long Position
    {
        get => inner.Position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Checked only before the read starts; a synchronous read already under way is not
        // interrupted.
        lease.ThrowIfCancelled();
        return inner.Read(buffer, offset, count);
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        lease.ThrowIfCancelled();
        // Linking lets a registry cancel interrupt a pending read. When only the lease was
        // cancelled, the exception is replaced by one carrying the registry's message. A cancel
        // from the caller's token propagates unchanged.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lease.Token);
        try
        {
            return await inner.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lease.Token.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(ActiveTransferRegistry.CancelledMessage, lease.Token);
        }
    }

    /// <summary>
    /// Routes the array overload through the Memory overload so both get the lease check.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            inner.Dispose();
            lease.Dispose();
        }

        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        // The base DisposeAsync then calls Dispose, which disposes inner and the lease a second
        // time. The lease's _disposed guard turns that second release into a no-op.
        await inner.DisposeAsync().ConfigureAwait(false);
        lease.Dispose();
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
