/*
 * Declares a factory that returns the ICloudPermissionService for a provider id string.
 */
namespace PellaFen.Application.Cloud;

public interface ICloudPermissionServiceFactory
{
    ICloudPermissionService Create(string providerId);
}
