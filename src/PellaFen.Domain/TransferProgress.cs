/*
 * Immutable progress snapshot for one transfer, with a percentage derived when the total is known.
 */
namespace PellaFen.Domain;

public sealed record TransferProgress(
    Guid TransferId,
    long BytesTransferred,
    long? TotalBytes,
    double BytesPerSecond
)
{
    /// <summary>
    /// Null when the total is missing, zero or negative; 150 of 100 bytes clamps to 100.
    /// </summary>
    public double? Percentage =>
        TotalBytes is > 0
            ? Math.Clamp(BytesTransferred * 100d / TotalBytes.Value, 0d, 100d)
            : null;
}
