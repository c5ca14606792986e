namespace Norrinix.Core;

public enum GameLocateStatus { Found, NotFound, WrongVersion, Incomplete, Unsupported, SelectionMissing }

/// <summary>
/// A copy of the game that GameFolderLocator inspected. ActiveBuild and GameBuild are the names
/// GameCandidate.IsSupported reads for the two supported kinds.
/// </summary>
public enum GameCandidateKind
{
    SupportedCanonical,
    SupportedUnknownExecutable,
    WrongVersion,
    Incomplete,
    ActiveBuild = SupportedCanonical,
    GameBuild = SupportedUnknownExecutable
}
