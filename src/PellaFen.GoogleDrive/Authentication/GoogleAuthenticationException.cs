/*
 * Sealed exception that forwards a message and an optional inner exception to Exception.
 */
namespace PellaFen.GoogleDrive.Authentication;

public sealed class GoogleAuthenticationException : Exception
{
    public GoogleAuthenticationException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
