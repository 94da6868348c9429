/*
 * Copies a byte range from a source stream to a caller-supplied sink in fixed-size chunks, telling
 * the sink the absolute target offset of each chunk. TransferAsync drives the loop and relies on
 * FillBufferAsync to top up each chunk, so a chunk is short only when the source runs out, which
 * ends in an error.
 */
namespace PellaFen.CloudFiles;

public static class HydrationStreamPump
{
    public const int DefaultBufferSize = 1024 * 1024;

    public static async Task TransferAsync(
        Stream source,
        long targetOffset,
        long length,
        Func<ReadOnlyMemory<byte>, long, CancellationToken, ValueTask> transfer,
        CancellationToken cancellationToken,
        int bufferSize = DefaultBufferSize)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(transfer);
        ArgumentOutOfRangeException.ThrowIfNegative(targetOffset);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentOutOfRangeException.ThrowIfLessThan(bufferSize, 4096);

        // Overflow throws instead of wrapping, and a zero length skips the loop so nothing is
        // transferred.
        var endOffset = checked(targetOffset + length);
        var currentOffset = targetOffset;
        // Allocated once and reused, so its uninitialized contents never reach the sink because
        // only the filled prefix is passed on. With the 1 MiB default and a 2.5 MiB length, chunks
        // of 1, 1 and 0.5 MiB go to targetOffset, +1 MiB and +2 MiB.
        var buffer = GC.AllocateUninitializedArray<byte>(bufferSize);

        while (currentOffset < endOffset)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var desired = checked((int)Math.Min(
                buffer.Length,
                endOffset - currentOffset));
            var read = await FillBufferAsync(
                    source,
                    buffer.AsMemory(0, desired),
                    cancellationToken)
                .ConfigureAwait(false);
            // A short but non-zero chunk is still transferred, and the next pass then reads zero
            // and lands here.
            if (read == 0)
            {
                throw new EndOfStreamException("Cloud content ended before the requested range.");
            }

            await transfer(buffer.AsMemory(0, read), currentOffset, cancellationToken)
                .ConfigureAwait(false);
            currentOffset += read;
        }
    }

    private static async ValueTask<int> FillBufferAsync(
        Stream source,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        var totalRead = 0;
        while (totalRead < buffer.Length)
        {
            var read = await source.ReadAsync(
                    buffer[totalRead..],
                    cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            totalRead += read;
        }

        return totalRead;
    }
}
