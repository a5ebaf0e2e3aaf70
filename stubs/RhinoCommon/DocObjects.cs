// Stand-in for RhinoCommon's Rhino.DocObjects RhinoObject, ObjectAttributes, Layer and ObjectColorSource (Rhino can't be had here).
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects;

public enum ObjectColorSource
{
    ColorFromLayer,
    ColorFromObject,
    ColorFromMaterial,
    ColorFromParent,
}

public class RhinoObject
{
    internal RhinoObject(TextDot geometry, ObjectAttributes attributes)
    {
        Geometry = geometry;
        Attributes = attributes;
    }

    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// This stub types Geometry as TextDot, so an object can hold only a dot; RhinoCommon's
    /// RhinoObject.Geometry is a GeometryBase of any kind.
    /// </summary>
    public TextDot Geometry { get; }
    public ObjectAttributes Attributes { get; }
}

public class ObjectAttributes
{
    private readonly Dictionary<string, string> _userStrings = new();

    public int LayerIndex { get; set; }
    public string? Name { get; set; }
    public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
    public Color ObjectColor { get; set; } = Color.Black;

    public bool SetUserString(string key, string? value)
    {
        if (value is null) _userStrings.Remove(key);
        else _userStrings[key] = value;
        return true;
    }

    /// <summary>The value stored under <paramref name="key"/>, or null.</summary>
    public string? GetUserString(string key) => _userStrings.GetValueOrDefault(key);

    internal ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        foreach (var (key, value) in _userStrings) copy._userStrings[key] = value;
        return copy;
    }
}

public class Layer
{
    public string Name { get; set; } = "";
    public Color Color { get; set; } = Color.Black;

    /// <summary>Position in the document's layer table; -1 until added.</summary>
    public int Index { get; internal set; } = -1;
}
