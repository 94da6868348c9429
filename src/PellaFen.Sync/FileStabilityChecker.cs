/*
 * Reports whether a file has stopped changing by taking several snapshots of its length and last
 * write time, spaced by a fixed delay. The file is unstable as soon as it is missing, cannot be
 * opened for shared reading, or any snapshot differs from the one before it.
 */
namespace PellaFen.Sync;

/// <summary>
/// Detects whether a file has stopped changing before it enters the sync queue.
/// </summary>
public sealed class FileStabilityChecker : IFileStabilityChecker
{
    private readonly TimeSpan _sampleDelay;
    private readonly int _requiredStableSamples;

    public FileStabilityChecker()
        : this(TimeSpan.FromMilliseconds(750), 2)
    {
    }

    internal FileStabilityChecker(TimeSpan sampleDelay, int requiredStableSamples)
    {
        _sampleDelay = sampleDelay;
        _requiredStableSamples = requiredStableSamples;
    }

    public async Task<bool> IsStableAsync(string fullPath, CancellationToken cancellationToken)
    {
        FileSnapshot? previous = null;
        // Takes _requiredStableSamples + 1 snapshots; with the defaults that is three samples 750
        // ms apart, about 1.5 s in total.
        for (var sample = 0; sample <= _requiredStableSamples; sample++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            FileSnapshot current;
            try
            {
                var info = new FileInfo(fullPath);
                if (!info.Exists)
                {
                    return false;
                }

                // The open fails with IOException while another process holds the file open for
                // writing, which counts as unstable; the handle is only a probe and is disposed at
                // once.
                using var handle = File.OpenHandle(
                    fullPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    FileOptions.Asynchronous);
                current = new FileSnapshot(info.Length, info.LastWriteTimeUtc);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }

            // Record equality compares both length and UTC write time, so any change between two
            // samples ends the check with false.
            if (previous is not null && previous != current)
            {
                return false;
            }

            previous = current;
            // No delay follows the last sample.
            if (sample < _requiredStableSamples)
            {
                await Task.Delay(_sampleDelay, cancellationToken).ConfigureAwait(false);
            }
        }

        return true;
    }

    private sealed record FileSnapshot(long Length, DateTime LastWriteUtc);
}
