/*
 * Names three positions: docked left, docked right, or floating.
 */
namespace ZalraRia.Almanac.Runtime;

public enum DockSide
{
    Left,
    Right,
    Floating
}
