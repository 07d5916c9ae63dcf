using System;

namespace ZalraRia.Almanac.Display
{
    /// <summary>
    /// The window's size as a fixed choice of preset rather than a free number.
    /// </summary>
    public static class WindowScale
    {
        /// <summary>The preset a fresh install has.</summary>
        public const string Default = "100%";

        /// <summary>The presets, smallest first.</summary>
        public static readonly string[] Presets = { "80%", "90%", "100%", "115%", "130%" };

        /// <summary>
        /// The factor a preset stands for; anything unrecognized is the unscaled window rather than an error, since the value is a user's file to mis-type.
        /// </summary>
        public static float Factor(string preset)
        {
            int index = Array.IndexOf(Presets, preset?.Trim());
            // Only an exact preset after trimming matches. "115%" gives 1.15, while "115", "" or
            // null give 1.
            return index >= 0 ? int.Parse(Presets[index].TrimEnd('%')) / 100f : 1f;
        }

        /// <summary>
        /// A boundable factor: clamped only when enlarging, because shrinking a window is always safe and a preset saved on a large screen must survive a small one.
        /// </summary>
        public static float Bounded(float factor, float width, float height, float canvasWidth, float canvasHeight)
        {
            if (factor <= 1f)
            {
                return factor;
            }

            // fit is the factor at which the window just fills the canvas inside its margins.
            float fit = Math.Min((canvasWidth - 2f * WindowFit.Margin) / width, (canvasHeight - 2f * WindowFit.Margin) / height);
            // An enlarging preset is never pulled below 1. A 130% preset on a canvas where fit is
            // 0.88 yields the unscaled window, not a shrunken one.
            return Math.Max(1f, Math.Min(factor, fit));
        }
    }
}
