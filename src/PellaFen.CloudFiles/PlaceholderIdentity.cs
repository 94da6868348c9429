/*
 * Encodes a placeholder's provider byte and remote id into a compact binary blob and parses it
 * back. The layout is a version byte, the provider byte, a little-endian 16-bit UTF-8 length, then
 * the UTF-8 bytes, so Serialize and Deserialize must change together.
 */
using System.Buffers.Binary;
using System.Text;

namespace PellaFen.CloudFiles;

/// <summary>
/// Versioned CfAPI placeholder identity. Provider identifiers are deliberately numeric so filesystem
/// and service-registry constants can evolve independently.
/// </summary>
public readonly record struct PlaceholderIdentity(byte ProviderId, string RemoteId)
{
    public const byte CurrentVersion = 1;
    public const int MaximumRemoteIdBytes = 2048;
    private const int HeaderLength = 4;

    public byte[] Serialize()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(RemoteId);
        var remoteLength = Encoding.UTF8.GetByteCount(RemoteId);
        if (remoteLength > MaximumRemoteIdBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(RemoteId),
                $"Remote identity exceeds {MaximumRemoteIdBytes} UTF-8 bytes.");
        }

        // For example, "mock/hello-v1" is 13 UTF-8 bytes, which gives a 17-byte array with length
        // bytes 0x0D 0x00. Every byte is then written, so the uninitialized allocation is never
        // exposed.
        var data = GC.AllocateUninitializedArray<byte>(HeaderLength + remoteLength);
        data[0] = CurrentVersion;
        data[1] = ProviderId;
        // The 2048-byte cap above keeps this cast inside ushort range.
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2, 2), checked((ushort)remoteLength));
        Encoding.UTF8.GetBytes(RemoteId.AsSpan(), data.AsSpan(HeaderLength));
        return data;
    }

    public static PlaceholderIdentity Deserialize(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderLength)
        {
            throw new FormatException("Placeholder identity is truncated.");
        }

        if (data[0] != CurrentVersion)
        {
            throw new FormatException($"Unsupported placeholder identity version: {data[0]}.");
        }

        var remoteLength = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(2, 2));
        // The length must match exactly, so truncated data and trailing bytes are both rejected,
        // as is a zero length.
        if (remoteLength is <= 0 or > MaximumRemoteIdBytes || data.Length != HeaderLength + remoteLength)
        {
            throw new FormatException("Placeholder identity has an invalid length.");
        }

        string remoteId;
        try
        {
            // A strict decoder throws on malformed sequences instead of substituting replacement
            // characters, and that is reported as a FormatException.
            remoteId = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(data.Slice(HeaderLength, remoteLength));
        }
        catch (DecoderFallbackException exception)
        {
            throw new FormatException("Placeholder identity contains invalid UTF-8.", exception);
        }

        return new PlaceholderIdentity(data[1], remoteId);
    }
}
