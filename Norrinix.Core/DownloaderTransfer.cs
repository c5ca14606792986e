using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Norrinix.Core;

public sealed partial class Downloader
{
    /// <summary>
    /// The loop throws on the redirect that would be the sixth hop.
    /// </summary>
    private const int MaxRedirects = 5;

    // One request for headers only, under the idle timer; redirects are followed here, never by the handler.
    private async Task<Sent> SendAsync(Job job, long? from, long? to, bool tcpLane, bool multiplexed, IdleTimer idle,
        CancellationToken ct)
    {
        // Each pass sends one request, and redirects counts the hops already followed.
        for (var redirects = 0; ; redirects++)
        {
            // Each hop gets a new request, disposed at the end of the pass, and the range header
            // is set again on it.
            using var request = CreateRequest(job.Uri, tcpLane, multiplexed);
            if (from is not null) request.Headers.Range = new RangeHeaderValue(from, to);
            // This is taken before sending so that a failure can still be reported against the
            // version that was attempted.
            var expectedH3 = request.Version.Major >= 3 && Http3.ExpectH3;
            HttpResponseMessage response;
            job.AddRequest();
            try
            {
                response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // The idle token fired while the caller's token did not. The server went quiet, so
                // this is retried as a stall rather than treated as a cancellation.
                throw new TransientDownloadException("stall",
                    new NetworkTransferException(CoreText.DownloadStalled, ex));
            }
            catch (HttpRequestException ex) when (!ct.IsCancellationRequested)
            {
                Http3.ReportFailure(expectedH3, request.Version, ex);
                throw new TransientDownloadException("network",
                    new NetworkTransferException(CoreText.DownloadInterrupted, ex));
            }
            idle.Reset();
            job.Observe(response);
            Http3.Observe(response.Version, AdvertisesH3(response), expectedH3);
            // Anything outside 3xx, and 304, goes back to the caller, who then owns the response.
            if ((int)response.StatusCode is < 300 or > 399 || response.StatusCode == HttpStatusCode.NotModified)
                return new Sent(response, expectedH3);

            var location = response.Headers.Location;
            // The redirect response is disposed before the next hop is sent.
            response.Dispose();
            // A relative Location resolves against this hop's address, which after an earlier
            // redirect is that redirect's target.
            var target = location is null ? null : location.IsAbsoluteUri ? location : new Uri(job.Uri, location);
            // Only an HTTPS address without user info is followed, and only a few times.
            if (!job.Request.FollowRedirects || redirects >= MaxRedirects || target is null ||
                target.Scheme != Uri.UriSchemeHttps || target.UserInfo.Length > 0)
                throw new InvalidDataException(job.Request.RedirectError);
            // The job keeps the new address, so later requests for this job start from it.
            job.Uri = target;
        }
    }

    // The ledger is used only when it describes this very file and every segment fits inside it, in order.
    private static List<Segment>? LoadState(string path, DownloadRequest request)
    {
        try
        {
            // A ledger over 1 MiB is ignored before any of it is read.
            if (new FileInfo(path).Length > 1 << 20) return null;
            var state = JsonSerializer.Deserialize<SegmentState>(File.ReadAllBytes(path), JsonDefaults.Web);
            // Any mismatch with the expected size or hash means the ledger describes another file,
            // and the download starts over.
            if (state is null || state.Format != StateFormat || state.Size != request.Size ||
                !string.Equals(state.Sha256, request.Sha256, StringComparison.OrdinalIgnoreCase) ||
                state.Segments is null || state.Segments.Length is 0 or > 4096)
                return null;
            var segments = new List<Segment>(state.Segments.Length);
            var previousEnd = 0L;
            foreach (var cells in state.Segments)
            {
                // [0,100,40] followed by [100,250,0] passes. [0,100,40] followed by [90,250,0]
                // overlaps, which drops the whole ledger.
                if (cells is not [var start, var end, var done] || start < previousEnd || end <= start ||
                    end > request.Size || done < 0 || done > end - start)
                    return null;
                segments.Add(new Segment { Start = start, End = end, Done = done });
                previousEnd = end;
            }
            return segments;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed ledger is treated as absent.
            return null;
        }
    }
}
