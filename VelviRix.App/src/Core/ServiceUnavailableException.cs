/*
 * Thrown by ServiceClient when the background service cannot be reached or gives no answer, so
 * callers can tell a missing service from a reply that reports an error.
 */
namespace VelviRix.App.Core;

public sealed class ServiceUnavailableException : Exception
{
    public ServiceUnavailableException() : base("service unavailable")
    {
    }
}
