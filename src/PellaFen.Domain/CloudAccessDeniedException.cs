/*
 * Denial exception; subclassing UnauthorizedAccessException lets handlers for that base type also
 * catch it.
 */
namespace PellaFen.Domain;

public sealed class CloudAccessDeniedException : UnauthorizedAccessException
{
    public CloudAccessDeniedException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}
