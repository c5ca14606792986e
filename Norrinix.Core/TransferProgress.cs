namespace Norrinix.Core;

/// <summary>Which step of a transfer a progress report belongs to.</summary>
public enum ProgressStep { LauncherUpdateCheck, LauncherUpdateDownload, GamePreparationCheck, GamePreparationDownload }

/// <summary>One progress report: a message, bytes so far and in all, and the speed when known.</summary>
public sealed record TransferProgress(string Message, long Current, long Total, double? BytesPerSecond, ProgressStep Step);
