namespace ZalraRia.Almanac.Runtime.UI;

internal enum PresetBindingFailure
{
    Missing,
    Ambiguous,
    MixedFile,
    Metadata
}
