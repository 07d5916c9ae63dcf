using System;

namespace ZalraRia.Almanac.Display
{
    /// <summary>
    /// Fitting the window to the screen.
    /// </summary>
    public static class WindowFit
    {
        /// <summary>
        /// The desired window; bigger screens take the whole allotment, smaller ones take what they have.
        /// </summary>
        public const float Width = 1100f;
        /// <summary>Desired window height, for the same reason.</summary>
        public const float Height = 760f;
        /// <summary>Screen margin kept either side, so the window never touches the edge.</summary>
        public const float Margin = 24f;

        /// <summary>
        /// The window's width and height on a canvas of <paramref name="canvasWidth"/> by <paramref name="canvasHeight"/>; a canvas direction reporting no size clamps to the floor rather than into a negative.
        /// </summary>
        /// <param name="halfWidthLimit">The most room on either side of the window's centre, margin included.</param>
        public static (float, float) Size(float canvasWidth, float canvasHeight, float halfWidthLimit = float.PositiveInfinity)
        {
            // halfWidthLimit allows twice the room beside the centre, less margin. The default
            // infinity leaves only the canvas bound.
            float width = Math.Min(Width, Math.Min(canvasWidth - 2f * Margin, 2f * (halfWidthLimit - Margin)));
            float height = Math.Min(Height, canvasHeight - 2f * Margin);
            // The floors apply last. A zero canvas gives 320 by 300 rather than a negative size,
            // even though that exceeds the canvas.
            return (Math.Max(320f, width), Math.Max(300f, height));
        }
    }
}
