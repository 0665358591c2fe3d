namespace IXVIRO.GameWorld;

/// <summary>
/// Values of NewGameSettings.AI_difficulty, the low, default and high steps NewGameUI offers.
/// </summary>
public static class AI_Difficulty
{
    public const byte Easy = 0;
    public const byte Medium = 1;
}
