namespace ZalraRia.Almanac.Display
{
    /// <summary>
    /// Whether a panel holds the game's pause.
    /// </summary>
    public sealed class PauseLatch
    {
        /// <summary>Whether this latch currently holds its panel's pause.</summary>
        public bool Owned { get; private set; }

        /// <summary>
        /// Drives the latch for one panel: takes the pause while the panel wants the game held and it is not
        /// paused yet, releases otherwise.
        /// </summary>
        /// <param name="wanted">Whether the panel wants the game held right now.</param>
        /// <param name="paused">Whether the game is currently paused.</param>
        /// <param name="externalHold">Whether anything obliged to pause the game still wants it held.</param>
        public PauseAction Tick(bool wanted, bool paused, bool externalHold)
        {
            if (wanted)
            {
                // When the game is already paused, the latch stays unowned, so a later release
                // never unpauses a pause it did not take.
                if (paused) return PauseAction.None;
                Owned = true;
                return PauseAction.Pause;
            }
            return Release(paused, externalHold);
        }

        /// <summary>Gives the pause up unless that would unpause a game still obliged to stay held.</summary>
        /// <param name="paused">Whether the game is currently paused.</param>
        /// <param name="externalHold">Whether anything else still wants the game held.</param>
        public PauseAction Release(bool paused, bool externalHold)
        {
            // Releasing twice is harmless: the second call finds the latch unowned and returns
            // None.
            if (!Owned) return PauseAction.None;
            Owned = false;
            // Ownership is dropped even when an external hold keeps the game paused. Releasing
            // again later therefore never unpauses.
            return paused && !externalHold ? PauseAction.Unpause : PauseAction.None;
        }
    }
}
