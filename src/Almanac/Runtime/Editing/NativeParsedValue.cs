/*
 * Immutable result of NativeEntry.Parse: the converted value, its TOML text and whether clamping
 * changed it, or an error message; Valid means no error.
 */
namespace ZalraRia.Almanac.Runtime.Editing;

public sealed class NativeParsedValue
{
    internal NativeParsedValue(
        object? value,
        string serialized,
        bool clamped,
        string? error = null)
    {
        Value = value;
        Serialized = serialized;
        WasClamped = clamped;
        Error = error;
    }

    public object? Value { get; }

    public string Serialized { get; }

    public bool WasClamped { get; }

    public string? Error { get; }

    public bool Valid => Error == null;
}
