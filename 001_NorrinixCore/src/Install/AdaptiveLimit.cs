namespace Norrinix.Core.Install;

/// <summary>The small lane's concurrency, raised and lowered by the install as the network answers.</summary>
public sealed class AdaptiveLimit
{
    public int Limit => throw new NotImplementedException();

    public long PausedUntil => throw new NotImplementedException();

    public void Congestion(long now, long pause) => throw new NotImplementedException();

    public void Pause(long now, long pause) => throw new NotImplementedException();

    public void Error() => throw new NotImplementedException();

    public void EndWindow(double bytesPerSecond) => throw new NotImplementedException();
}
