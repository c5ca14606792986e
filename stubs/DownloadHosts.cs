// Stand-in for the download hosts (the launcher host, the game CDN and their mirrors): an HttpMessageHandler
// that serves in-memory files by address, with Range, If-Range, Content-Range, ETag and Last-Modified.
// A test can make it refuse ranges, fail a whole host as a transport failure, or answer a request itself.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Norrinix.Stubs;

public sealed class DownloadHosts : HttpMessageHandler
{
    private readonly ConcurrentDictionary<string, byte[]> files = new(StringComparer.Ordinal);
    private static readonly DateTimeOffset Modified = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Answers a range request with the whole file (200), as a server without ranges does.</summary>
    public bool RefuseRanges { get; set; }

    /// <summary>Hosts whose requests fail before any answer, as when the connection cannot be made.</summary>
    public ConcurrentBag<string> FailingHosts { get; } = [];

    /// <summary>Every request seen: its address and the range it asked for.</summary>
    public ConcurrentQueue<(Uri Uri, RangeHeaderValue? Range)> Requests { get; } = new();

    /// <summary>Lets a test answer a request itself; null lets the host serve it.</summary>
    public Func<HttpRequestMessage, HttpResponseMessage?>? Intercept { get; set; }

    public void Serve(string url, byte[] content) => files[url] = content;

    public bool Remove(string url) => files.TryRemove(url, out _);

    public static string ETagOf(byte[] content) => "\"" + Convert.ToHexStringLower(SHA256.HashData(content))[..16] + "\"";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        await Task.Yield();
        ct.ThrowIfCancellationRequested();
        var uri = request.RequestUri!;
        Requests.Enqueue((uri, request.Headers.Range));
        if (FailingHosts.Contains(uri.Host))
            throw new HttpRequestException(HttpRequestError.ConnectionError, "connection refused by the stand-in");
        var answer = Intercept?.Invoke(request) ?? Answer(request);
        answer.RequestMessage = request;
        return answer;
    }

    private HttpResponseMessage Answer(HttpRequestMessage request)
    {
        if (request.Method != HttpMethod.Get || !files.TryGetValue(request.RequestUri!.AbsoluteUri, out var content))
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        var etag = ETagOf(content);
        var range = request.Headers.Range?.Ranges.FirstOrDefault();
        // If-Range that names another version of the file asks for the whole file.
        var ifRange = request.Headers.IfRange;
        var current = ifRange is null || (ifRange.EntityTag?.Tag ?? etag) == etag && (ifRange.Date ?? Modified) == Modified;
        HttpResponseMessage response;
        if (range is null || RefuseRanges || !current)
            response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) };
        else
        {
            var from = range.From ?? Math.Max(0, content.Length - range.To!.Value);
            var to = range.From is null ? content.Length - 1 : Math.Min(range.To ?? content.Length - 1, content.Length - 1);
            if (from >= content.Length || from > to)
            {
                response = new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable) { Content = new ByteArrayContent([]) };
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(content.Length);
                return response;
            }
            response = new HttpResponseMessage(HttpStatusCode.PartialContent)
            {
                Content = new ByteArrayContent(content, (int)from, (int)(to - from + 1))
            };
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, content.Length);
        }
        response.Headers.ETag = new EntityTagHeaderValue(etag);
        response.Headers.AcceptRanges.Add(RefuseRanges ? "none" : "bytes");
        response.Content.Headers.LastModified = Modified;
        return response;
    }
}
