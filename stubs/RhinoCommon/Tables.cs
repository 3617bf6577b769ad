// Stand-in for the Rhino host: the document's object, layer, material, linetype and view tables.
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed class ObjectTable
{
    private readonly RhinoDoc _doc;
    private readonly List<RhinoObject> _objects = new();

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    /// <summary>Adds a copy of the geometry with a copy of the attributes (default ones when null).</summary>
    public Guid Add(GeometryBase geometry, ObjectAttributes? attributes = null)
    {
        var obj = new RhinoObject(_doc, Guid.NewGuid(), geometry.Duplicate(), attributes?.Duplicate() ?? new ObjectAttributes());
        _objects.Add(obj);
        _doc.RaiseAdd(obj);
        return obj.Id;
    }

    /// <summary>Finds a live object; deleted objects are not found by id.</summary>
    public RhinoObject? FindId(Guid id) => _objects.FirstOrDefault(obj => obj.Id == id && !obj.IsDeleted);

    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        => _objects.Where(settings.Includes).ToList();

    /// <summary>Replaces the geometry of an object that isn't locked: a new object with the same id and attributes takes its place.</summary>
    public bool Replace(Guid objectId, GeometryBase geometry, bool quiet)
    {
        var old = FindId(objectId);
        if (old is null || geometry is null || old.Attributes.Mode == ObjectMode.Locked)
        {
            return false;
        }

        var replacement = new RhinoObject(_doc, objectId, geometry.Duplicate(), old.Attributes.Duplicate());
        _objects[_objects.IndexOf(old)] = replacement;
        replacement.KeepSelection(old.Unselect());
        old.IsDeleted = true;
        _doc.RaiseReplace(old, replacement);
        return true;
    }

    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
    {
        var obj = FindId(objectId);
        if (obj is null || newAttributes is null)
        {
            return false;
        }

        obj.Attributes = newAttributes.Duplicate();
        _doc.RaiseModifyAttributes(obj);
        return true;
    }

    public bool Delete(Guid objectId, bool quiet)
    {
        var obj = FindId(objectId);
        if (obj is null)
        {
            return false;
        }

        obj.Unselect();
        obj.IsDeleted = true;
        _doc.RaiseDelete(obj);
        return true;
    }

    public bool Undelete(RhinoObject rhinoObject)
    {
        if (!rhinoObject.IsDeleted || !_objects.Contains(rhinoObject))
        {
            return false;
        }

        rhinoObject.IsDeleted = false;
        _doc.RaiseUndelete(rhinoObject);
        return true;
    }

    public int UnselectAll()
    {
        var count = _objects.Count(obj => obj.Unselect());
        _doc.RaiseDeselectAll();
        return count;
    }
}

public sealed class LayerTable
{
    private readonly List<Layer> _layers = new();

    internal LayerTable() => Add(new Layer { Name = "Default" });

    public int Count => _layers.Count;

    /// <summary>As in the host, an index outside the table throws.</summary>
    public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : throw new IndexOutOfRangeException();

    public int Add(Layer layer)
    {
        layer.Index = _layers.Count;
        _layers.Add(layer);
        return layer.Index;
    }

    public int Find(string layerName, bool ignoreDeletedLayers)
        => _layers.FindIndex(layer => string.Equals(layer.Name, layerName, StringComparison.OrdinalIgnoreCase));

    public int FindByFullPath(string layerPath, int notFoundReturnValue)
    {
        var index = _layers.FindIndex(layer => string.Equals(FullPath(layer), layerPath, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? notFoundReturnValue : index;
    }

    private static string FullPath(Layer layer) => string.IsNullOrEmpty(layer.FullPath) ? layer.Name : layer.FullPath;
}

public sealed class MaterialTable
{
    private readonly List<Material> _materials = new();

    public Material? FindIndex(int index) => index >= 0 && index < _materials.Count ? _materials[index] : null;
}

public sealed class LinetypeTable
{
    private readonly List<Linetype> _linetypes = new();

    public Linetype? FindIndex(int index) => index >= 0 && index < _linetypes.Count ? _linetypes[index] : null;
}

/// <summary>The document's viewport, drawn as text: one line per culled object and per conduit draw call.</summary>
public sealed class ViewTable
{
    private readonly RhinoDoc _doc;

    internal ViewTable(RhinoDoc doc) => _doc = doc;

    /// <summary>What the last redraw put on the text screen.</summary>
    public string Screen { get; private set; } = string.Empty;

    public void Redraw()
    {
        var objects = _doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true });
        Screen = DisplayConduit.DrawFrame(objects);
    }
}
