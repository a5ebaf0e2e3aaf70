// Stand-in for RhinoCommon's Rhino.RhinoDoc and its object, layer and view tables (Rhino can't be had here).
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino;

public class RhinoDoc
{
    internal RhinoDoc(string? path = null)
    {
        Path = path;
        Objects = new ObjectTable(this);
        Layers = new LayerTable();
    }

    /// <summary>The open document; the host starts with an empty one and _-Open replaces it.</summary>
    public static RhinoDoc? ActiveDoc { get; internal set; }

    /// <summary>File name of the document, null while unsaved.</summary>
    public string? Name => Path is null ? null : System.IO.Path.GetFileName(Path);

    /// <summary>Full path of the document's file, null while unsaved.</summary>
    public string? Path { get; }

    public bool Modified { get; set; }
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public ViewTable Views { get; } = new();
}

public class ObjectTable
{
    private readonly RhinoDoc _doc;
    private readonly List<RhinoObject> _objects = new();

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    /// <summary>Adds a copy of the dot with a copy of the attributes; returns the new object's id.</summary>
    public Guid AddTextDot(TextDot dot, ObjectAttributes attributes)
    {
        var copy = new TextDot(dot.Text, dot.Point) { FontHeight = dot.FontHeight };
        var obj = new RhinoObject(copy, attributes.Duplicate());
        _objects.Add(obj);
        _doc.Modified = true;
        return obj.Id;
    }

    public bool Delete(RhinoObject obj, bool quiet)
    {
        if (!_objects.Remove(obj)) return false;
        _doc.Modified = true;
        return true;
    }

    public RhinoObject[] FindByLayer(Layer layer) =>
        _objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
}

public class LayerTable
{
    private readonly List<Layer> _layers = new() { new Layer { Name = "Default", Index = 0 } };

    public Layer this[int index] => _layers[index];

    /// <summary>Index of the layer with that full path (layers have no parents here, so the name).</summary>
    public int FindByFullPath(string fullPath, int notFoundReturnValue)
    {
        var index = _layers.FindIndex(l => string.Equals(l.Name, fullPath, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? notFoundReturnValue : index;
    }

    /// <summary>Appends the layer and returns its index; -1 when the name is empty or taken.</summary>
    public int Add(Layer layer)
    {
        if (string.IsNullOrWhiteSpace(layer.Name) || FindByFullPath(layer.Name, -1) >= 0) return -1;
        layer.Index = _layers.Count;
        _layers.Add(layer);
        return layer.Index;
    }
}

public class ViewTable
{
    public RhinoView? ActiveView { get; } = new();

    public void Redraw() { }
}
