namespace Norrinix.Core;

public enum GamePreparationState { Ready }
