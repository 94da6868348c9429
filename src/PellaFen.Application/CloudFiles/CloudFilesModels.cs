using PellaFen.Domain;

namespace PellaFen.Application.CloudFiles;

/// <summary>CloudFiles platform version data without exposing native handles.</summary>
public sealed record CloudFilesPlatformVersion(uint BuildNumber, uint RevisionNumber, uint IntegrationNumber);

/// <summary>A sync-root registration.</summary>
public sealed record CloudFilesSyncRootRegistration(string Path, string DisplayName, string ProviderVersion, Guid ProviderId);

/// <summary>A placeholder returned by the native adapter.</summary>
public sealed record CloudFilesPlaceholder(
    string RelativePath,
    CloudFileIdentity Identity,
    CloudItemType ItemType,
    long LogicalSize,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ModifiedUtc);
