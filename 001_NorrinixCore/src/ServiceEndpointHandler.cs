namespace Norrinix.Core;

/// <summary>Sends each service request to the primary address and, after a transport failure, to a backup.</summary>
public sealed class ServiceEndpointHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    public static Uri Primary => throw new NotImplementedException();

    public static bool IsAllowedOrigin(Uri origin) => throw new NotImplementedException();
}
