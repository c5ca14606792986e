namespace Norrinix.Core;

public enum InstallPhase { Checking, Downloading, WaitingForNetwork }
