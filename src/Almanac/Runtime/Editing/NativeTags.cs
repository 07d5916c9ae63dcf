/*
 * Captures a config entry's description tags as name-to-value snapshots read by reflection, so
 * members can be looked up on tag objects of any type. Read builds the snapshots and collects read
 * failures, the constructor hands the snapshots to AttributeReader, and First looks up members on
 * ConfigurationManagerAttributes tags.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ZalraRia.Almanac.Attributes;

namespace ZalraRia.Almanac.Runtime.Editing;

public sealed class NativeTags
{
    internal NativeTags(
        IReadOnlyList<TagObject> tags,
        IReadOnlyList<string> errors)
    {
        Tags = tags;
        Errors = errors;
        Attributes = AttributeReader.Read(tags);
    }

    public IReadOnlyList<TagObject> Tags { get; }

    public IReadOnlyList<string> Errors { get; }

    public EntryAttributes Attributes { get; }

    /// <summary>
    /// Scans tags in order and returns the first non-null value of the member from a tag whose
    /// ShortName is ConfigurationManagerAttributes; null if no such tag has it.
    /// </summary>
    public object? First(string member)
    {
        foreach (var tag in Tags)
        {
            if (tag.ShortName == "ConfigurationManagerAttributes"
                && tag.TryGet(member, out var value)
                && value != null)
            {
                return value;
            }
        }
        return null;
    }

    public static NativeTags Read(IEnumerable<object> objects)
    {
        var tags = new List<TagObject>();
        var errors = new List<string>();
        // A null tag sequence is read as empty, and null tags are skipped.
        foreach (var tag in objects ?? Array.Empty<object>())
        {
            if (tag == null) continue;
            var type = tag.GetType();
            var members = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var field in type.GetFields(
                         BindingFlags.Instance | BindingFlags.Public))
            {
                try
                {
                    // Fields are read before properties and the first name seen wins, so a
                    // property never replaces a field of the same name; a field that throws is
                    // left out and its error recorded.
                    if (!members.ContainsKey(field.Name))
                        members.Add(field.Name, field.GetValue(tag));
                }
                catch (Exception ex)
                {
                    errors.Add(type.FullName + "." + field.Name + ": "
                        + ex.GetBaseException().Message);
                }
            }
            foreach (var property in type.GetProperties(
                         BindingFlags.Instance | BindingFlags.Public))
            {
                // Indexers and properties without a public getter are skipped, since they cannot
                // be read as plain values.
                if (property.GetIndexParameters().Length != 0
                    || property.GetGetMethod() == null
                    || members.ContainsKey(property.Name))
                {
                    continue;
                }
                try
                {
                    members.Add(property.Name, property.GetValue(tag));
                }
                catch (Exception ex)
                {
                    errors.Add(type.FullName + "." + property.Name + ": "
                        + ex.GetBaseException().Message);
                }
            }
            tags.Add(new TagObject(type.FullName ?? type.Name, members));
        }
        // When any member failed to read, a tag with ReadOnly set to true is appended, so the
        // attributes built from these tags include that flag.
        if (errors.Count != 0)
            tags.Add(new TagObject("Almanac.UnreadableTag",
                new Dictionary<string, object?> { ["ReadOnly"] = true }));
        return new NativeTags(tags.AsReadOnly(), errors.AsReadOnly());
    }
}
