namespace Norrinix.Core;

public enum GameLocateStatus { Found, NotFound, WrongVersion, Incomplete, Unsupported, SelectionMissing }

/// <summary>A copy of the game that GameFolderLocator inspected.</summary>
public enum GameCandidateKind
{
    SupportedCanonical,
    SupportedUnknownExecutable,
    WrongVersion,
    Incomplete
}
