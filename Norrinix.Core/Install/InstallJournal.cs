using System.Globalization;
using System.Text;

namespace Norrinix.Core.Install;

/// <summary>
/// Files of the game folder already verified (path, size, write time), kept in the install directory so that a
/// later check trusts them without reading them again. A file whose size or write time changed no longer matches.
/// </summary>
public sealed class InstallJournal : IDisposable
{
    private const string FileName = "journal-v1.txt";
    private static readonly TimeSpan FlushEvery = TimeSpan.FromSeconds(5);

    private readonly string path;
    private readonly TimeProvider time;
    private readonly Dictionary<string, (long Size, long Ticks)> entries = new(StringComparer.OrdinalIgnoreCase);
    private long lastFlush;
    private bool dirty;

    private InstallJournal(string path, TimeProvider time)
    {
        this.path = path;
        this.time = time;
        lastFlush = time.GetTimestamp();
    }

    /// <summary>Reads the journal of this install directory; an unreadable or damaged one counts as empty.</summary>
    public static InstallJournal Open(string installDirectory, TimeProvider time)
    {
        var journal = new InstallJournal(Path.Combine(installDirectory, FileName), time);
        try
        {
            var file = new FileInfo(journal.path);
            if (!file.Exists || file.Length > 64L << 20) return journal;
            foreach (var line in File.ReadLines(journal.path, Encoding.UTF8))
            {
                var cells = line.Split('\t');
                if (cells.Length == 3 && long.TryParse(cells[0], NumberStyles.None, CultureInfo.InvariantCulture, out var size)
                    && long.TryParse(cells[1], NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
                    && GameManifest.IsSafePath(cells[2]))
                    journal.entries[cells[2]] = (size, ticks);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { journal.entries.Clear(); }
        return journal;
    }

    public bool Matches(string path, long size, long ticks)
    {
        lock (entries) return entries.TryGetValue(path, out var seen) && seen == (size, ticks);
    }

    public void Add(string path, long size, long ticks)
    {
        lock (entries)
        {
            entries[path] = (size, ticks);
            dirty = true;
        }
    }

    /// <summary>Writes the journal when something changed and the last write is a few seconds old.</summary>
    public void FlushIfDue()
    {
        if (time.GetElapsedTime(Interlocked.Read(ref lastFlush)) >= FlushEvery) Flush();
    }

    private void Flush()
    {
        byte[] bytes;
        lock (entries)
        {
            if (!dirty) return;
            var text = new StringBuilder();
            foreach (var (file, (size, ticks)) in entries)
                text.Append(size.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(ticks.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(file).Append('\n');
            bytes = Encoding.UTF8.GetBytes(text.ToString());
            dirty = false;
            Interlocked.Exchange(ref lastFlush, time.GetTimestamp());
        }
        try { LocalStore.AtomicWrite(path, bytes); }
        catch { lock (entries) dirty = true; throw; }
    }

    public void Dispose() => Flush();
}
