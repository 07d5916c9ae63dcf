using System;

namespace ZalraRia.Almanac.World
{
    /// <summary>
    /// A pending native write that outlives a save change is reported as stale instead of applied on the wrong save.
    /// </summary>
    public sealed class WorldEditWatch
    {
        private readonly long world;
        private readonly long generation;
        private readonly string requested;

        public WorldEditWatch(long world, long generation, string requested, bool applied)
        {
            this.world = world;
            this.generation = generation;
            this.requested = requested;
            Pending = !applied;
        }

        /// <summary>Cleared once the native text matches, or abandoned because another save owns the box.</summary>
        public bool Pending { get; private set; }

        public bool Stale { get; private set; }

        public void Observe(long currentWorld, long currentGeneration, string nativeWorldText, bool readable)
        {
            // Once the watch has ended, later observations change nothing, so Stale keeps the
            // value it ended with.
            if (!Pending)
            {
                return;
            }
            // The save identity is checked before the text, so matching text on another save or
            // generation is never taken as applied.
            if (currentWorld != world || currentGeneration != generation)
            {
                Pending = false;
                Stale = true;
                return;
            }
            // Unreadable text leaves the write pending. Only an exact ordinal match clears it.
            if (readable && string.Equals(requested, nativeWorldText, StringComparison.Ordinal))
            {
                Pending = false;
            }
        }
    }
}
