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
        foreach (var owner in objects ?? Array.Empty<object>())
        {
            if (owner == null) continue;
            var type = owner.GetType();
            var properties = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var field in type.GetFields(
                         BindingFlags.Instance | BindingFlags.Public))
            {
                try
                {
                    if (!properties.ContainsKey(field.Name))
                        properties.Add(field.Name, field.GetValue(owner));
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
                if (property.GetIndexParameters().Length != 0
                    || property.GetGetMethod() == null
                    || properties.ContainsKey(property.Name))
                {
                    continue;
                }
                try
                {
                    properties.Add(property.Name, property.GetValue(owner));
                }
                catch (Exception ex)
                {
                    errors.Add(type.FullName + "." + property.Name + ": "
                        + ex.GetBaseException().Message);
                }
            }
            tags.Add(new TagObject(type.FullName ?? type.Name, properties));
        }
        if (errors.Count != 0)
            tags.Add(new TagObject("Almanac.UnreadableTag",
                new Dictionary<string, object?> { ["ReadOnly"] = true }));
        return new NativeTags(tags.AsReadOnly(), errors.AsReadOnly());
    }
}
