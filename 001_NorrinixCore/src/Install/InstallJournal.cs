namespace Norrinix.Core.Install;

/// <summary>Files of the game folder already verified (path, size, write time), kept in the install directory.</summary>
public sealed class InstallJournal : IDisposable
{
    public static InstallJournal Open(string installDirectory, TimeProvider time) => throw new NotImplementedException();

    public bool Matches(string path, long size, long ticks) => throw new NotImplementedException();

    public void Add(string path, long size, long ticks) => throw new NotImplementedException();

    public void FlushIfDue() => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
