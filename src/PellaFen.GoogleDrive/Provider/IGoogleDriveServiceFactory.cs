/*
 * Contract for asynchronously building a Drive v3 DriveService, with cancellation support.
 */
using Google.Apis.Drive.v3;

namespace PellaFen.GoogleDrive.Provider;

public interface IGoogleDriveServiceFactory
{
    Task<DriveService> CreateAsync(CancellationToken cancellationToken);
}
