/*
 * Value-type identity pairing provider and remote id; Create stamps version 1 and rejects blank
 * parts.
 */
namespace PellaFen.Domain;

public readonly record struct CloudFileIdentity(byte Version, string Provider, string RemoteId)
{
    public static CloudFileIdentity Create(string provider, string remoteId)
    {
        return new CloudFileIdentity(1, Validate(provider, nameof(provider)), Validate(remoteId, nameof(remoteId)));
    }

    private static string Validate(string value, string parameterName)
    {
        // Throws an ArgumentException naming the parameter for null, empty or whitespace input.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        return value;
    }
}
