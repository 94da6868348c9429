using PellaFen.Application.Cloud;

namespace PellaFen.GoogleDrive.Provider;

/// <summary>
/// Factory that routes provider identifiers to the Google Drive provider.
/// </summary>
public sealed class GoogleDriveProviderFactory(GoogleDriveProvider provider) : ICloudProviderFactory
{
    /// <inheritdoc />
    public ICloudProvider Create(string providerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        if (!string.Equals(providerId, provider.ProviderId, StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"Cloud provider '{providerId}' is not registered.");
        }

        return provider;
    }
}
