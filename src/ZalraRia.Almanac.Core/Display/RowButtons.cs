using System;

namespace ZalraRia.Almanac.Display
{
    /// <summary>
    /// The setting rows' button widths, as arithmetic the window and its tests share.
    /// </summary>
    public static class RowButtons
    {
        /// <summary>The translated Text button's designed width.</summary>
        public const float Text = 56f;
        /// <summary>The translated Reset button's designed width.</summary>
        public const float Reset = 68f;
        /// <summary>The Undo button's designed width.</summary>
        public const float Undo = 68f;

        /// <summary>
        /// A button's width for its caption: at least the English layout it was designed at, and at least the caption plus its own padding.
        /// </summary>
        public static float Width(float english, float caption) => Math.Max(english, (float)Math.Ceiling(caption + 18f));

        /// <summary>
        /// The button cluster's width including its gaps: the reserve a row subtracts from the tag column's remainder each round.
        /// </summary>
        public static float Cluster(float text, float reset, float undo) => 6f + text + 4f + reset + 4f + undo;

        /// <summary>
        /// A row's tag and value columns: the tag takes 46% of the row, at least 240 where room allows and never under 160; the value is never under 100.
        /// </summary>
        public static (float tag, float value) Columns(float rowWidth, float cluster)
        {
            // Example: a 500 row with the designed cluster 206 (6+56+4+68+4+68) gives tag max(240,
            // 230) = 240, capped at 500-206-160 = 134, then floored to 160.
            float tag = Math.Max(160f, Math.Min(Math.Max(240f, rowWidth * 0.46f), rowWidth - cluster - 160f));
            // On narrow rows the floors win, so tag, value and cluster together can exceed the row
            // width.
            return (tag, Math.Max(100f, rowWidth - tag - cluster));
        }
    }
}
