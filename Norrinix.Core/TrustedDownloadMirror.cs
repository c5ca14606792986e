/*
 * Retries a download once on a backup host when the first attempt fails in transport. TryGetBackup
 * maps an update-host URL to the same path on the manual-download host. ExecuteAsync retries only
 * when that mapping succeeds and IsTransportFailure accepts the error.
 */
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Norrinix.Core;

public static class TrustedDownloadMirror
{
    public static bool TryGetBackup(string primaryUrl, out string backupUrl)
    {
        backupUrl = "";
        // Only a plain https URL on the update host's default port under /downloads/ qualifies,
        // with no credentials, query or fragment.
        if (primaryUrl.Length > 2048 ||
            !Uri.TryCreate(primaryUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !uri.Host.Equals(new Uri(LauncherTrust.UpdateUrl).Host, StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort ||
            uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 ||
            uri.Fragment.Length != 0 ||
            !uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal))
            return false;
        // Percent-escapes are decoded first, so an encoded backslash, NUL or dot segment is still
        // rejected.
        var decoded = Uri.UnescapeDataString(uri.AbsolutePath);
        if (decoded.Contains('\\') || decoded.Contains('\0') ||
            decoded.Split('/').Any(part => part is "." or ".."))
            return false;
        // The path is copied in its still-encoded form, so only the host changes.
        backupUrl = "https://" + new Uri(LauncherTrust.ManualDownloadUrl).Host + uri.AbsolutePath;
        return true;
    }

    public static bool IsTransportFailure(Exception error, CancellationToken ct)
    {
        // A cancellation the caller asked for is never retried.
        if (ct.IsCancellationRequested) return false;
        // A null status means no response arrived. Statuses of 500 and above, and 429, are
        // retried; a 404 is not.
        if (error is HttpRequestException http)
            return http.StatusCode is null ||
                (int)http.StatusCode >= 500 ||
                http.StatusCode == HttpStatusCode.TooManyRequests;
        if (error is OperationCanceledException) return true;
        return error is NetworkTransferException;
    }

    public static async Task<T> ExecuteAsync<T>(
        string primaryUrl, Func<string, Task<T>> operation, CancellationToken ct)
    {
        try
        {
            return await operation(primaryUrl).ConfigureAwait(false);
        }
        catch (Exception error) when (TryGetBackup(primaryUrl, out var backup) &&
                                      IsTransportFailure(error, ct))
        {
            // If this second attempt fails, its exception propagates.
            return await operation(backup).ConfigureAwait(false);
        }
    }

    public static Task<DownloadResult> DownloadAsync(
        Downloader downloads,
        DownloadRequest request,
        Action<long> progress,
        CancellationToken ct)
    {
        // With no backup, the request runs as given and keeps its own redirect setting.
        if (!TryGetBackup(request.Url, out var backup))
            return downloads.DownloadAsync(request, progress, ct);
        return ExecuteAsync(request.Url,
            url => downloads.DownloadAsync(request with
            {
                Url = url,
                // Redirects are not followed; the URLs used here are already canonical.
                FollowRedirects = false
            }, progress, ct),
            ct);
    }
}
