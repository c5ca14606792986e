namespace Norrinix.Core;

/// <summary>Snapshot handed to a file's progress sink; shared with the
/// hash-compressed transport.</summary>
public sealed record LaneProgress(long BytesDone, long BytesTotal, int FilesDone, int FilesTotal);
