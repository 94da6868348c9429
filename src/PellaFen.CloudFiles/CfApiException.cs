namespace PellaFen.CloudFiles;

/// <summary>
/// A failed CfAPI call; HResult carries the native result, and the sync code catches it per item as
/// an IOException.
/// </summary>
public sealed class CfApiException : IOException
{
    public CfApiException(string operation, int hresult)
        : base($"{operation} failed with HRESULT 0x{hresult:X8}.", hresult)
    {
    }
}
