/*
 * Declares a factory that returns the ICloudProvider for a provider id string.
 */
namespace PellaFen.Application.Cloud;

public interface ICloudProviderFactory
{
    ICloudProvider Create(string providerId);
}
