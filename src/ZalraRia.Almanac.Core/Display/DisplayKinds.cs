namespace ZalraRia.Almanac.Display
{
    /// <summary>How a value compares with its reset target and its value when the session began.</summary>
    public enum ChangeMark { Default, Modified, ChangedThisSession }

    /// <summary>What a pause latch asks of the game.</summary>
    public enum PauseAction { None, Pause, Unpause }
}
