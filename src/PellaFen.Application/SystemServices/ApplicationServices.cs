/*
 * Declares host-level services: locations of the app data directories, crash reporting, redaction
 * of sensitive text and property names, a byte-oriented credential store split into namespaces,
 * and foundation initialization and status. Each interface is a separate contract, and none of
 * them declares shared state.
 */
using PellaFen.Domain;

namespace PellaFen.Application.SystemServices;

public interface IAppDataPaths
{
    string RootDirectory { get; }

    string DataDirectory { get; }

    string DatabasePath { get; }

    string LogsDirectory { get; }

    string CacheDirectory { get; }

    string TempDirectory { get; }

    string CredentialsDirectory { get; }

    /// <summary>
    /// EnsureCreated returns nothing, so it can only report a failure to create the directories by
    /// throwing.
    /// </summary>
    void EnsureCreated();
}

public interface ICrashReporter
{
    Task<string> ReportAsync(
        Exception exception,
        string source,
        CancellationToken cancellationToken);
}

public interface ISensitiveDataRedactor
{
    string Redact(string value);

    bool IsSensitiveProperty(string propertyName);
}

public interface ISecureCredentialStore
{
    Task StoreAsync(
        string credentialNamespace,
        string key,
        ReadOnlyMemory<byte> value,
        CancellationToken cancellationToken);

    /// <summary>
    /// The nullable byte array lets an absent entry be reported as null instead of as an error.
    /// </summary>
    Task<byte[]?> RetrieveAsync(
        string credentialNamespace,
        string key,
        CancellationToken cancellationToken);

    Task DeleteAsync(string credentialNamespace, string key, CancellationToken cancellationToken);

    /// <summary>
    /// This removes every key under a namespace in one call, while DeleteAsync removes a single
    /// key.
    /// </summary>
    Task DeleteNamespaceAsync(string credentialNamespace, CancellationToken cancellationToken);
}

public interface IFoundationInitializer
{
    Task InitializeAsync(CancellationToken cancellationToken);
}

public interface IFoundationStatusService
{
    Task<FoundationStatus> GetStatusAsync(CancellationToken cancellationToken);
}
