/*
 * Seven outcomes: apply, same, locked, missing plugin, unknown key, type changed, invalid value.
 */
namespace ZalraRia.Almanac.Runtime.Profiles;

public enum ProfileOutcome
{
    Apply,
    Same,
    Locked,
    MissingPlugin,
    UnknownKey,
    TypeChanged,
    InvalidValue
}
