namespace Norrinix.Core;

/// <summary>
/// Sends each service request to the primary address and, after a transport failure, to a backup. The request
/// keeps the address of the origin that answered, which CreateGameSessionAsync reads.
/// </summary>
public sealed class ServiceEndpointHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    public static Uri Primary { get; } = new("https://launcher-api.example/");

    private static readonly Uri[] Backups = [new("https://launcher-api-mirror.example/")];

    public static bool IsAllowedOrigin(Uri origin) =>
        origin.IsAbsoluteUri && Origins().Any(allowed =>
            string.Equals(allowed.GetLeftPart(UriPartial.Authority), origin.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase) && origin.AbsolutePath == "/");

    private static IEnumerable<Uri> Origins() => Backups.Prepend(Primary);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var address = request.RequestUri!;
        // Only the service's own addresses are moved between origins.
        if (!IsAllowedOrigin(new Uri(address.GetLeftPart(UriPartial.Authority) + "/")))
            return await base.SendAsync(request, ct).ConfigureAwait(false);
        var relative = address.PathAndQuery.TrimStart('/');
        var origins = Origins().ToArray();
        for (var index = 0; ; index++)
        {
            request.RequestUri = new Uri(origins[index], relative);
            try
            {
                return await base.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (Exception error) when (index + 1 < origins.Length && TrustedDownloadMirror.IsTransportFailure(error, ct))
            {
            }
        }
    }
}
