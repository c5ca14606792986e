namespace Norrinix.Core;

public sealed partial class Downloader
{
    private Task<Sent> SendAsync(Job job, long? from, long? to, bool tcpLane, bool multiplexed, IdleTimer idle,
        CancellationToken ct) => throw new NotImplementedException();

    private static List<Segment>? LoadState(string path, DownloadRequest request) => throw new NotImplementedException();
}
