namespace Norrinix.Core;

/// <summary>Snapshot handed to a file's progress sink; shared with the
/// hash-compressed transport (Q-2026-05-12-55).</summary>
public sealed record LaneProgress(long BytesDone, long BytesTotal, int FilesDone, int FilesTotal);
