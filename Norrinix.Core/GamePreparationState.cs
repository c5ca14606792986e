namespace Norrinix.Core;

/// <summary>How a preparation left the game folder: already as the release wants it, or brought up to it.</summary>
public enum GamePreparationState { Ready, Updated }
