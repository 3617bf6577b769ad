// Stand-in for the Rhino host: document objects, enumeration settings and the object event arguments.
using Rhino.Geometry;

namespace Rhino.DocObjects;

public class RhinoObject
{
    private bool _selected;

    internal RhinoObject(RhinoDoc document, Guid id, GeometryBase geometry, ObjectAttributes attributes)
    {
        Document = document;
        Id = id;
        Geometry = geometry;
        Attributes = attributes;
    }

    public RhinoDoc Document { get; }

    public Guid Id { get; }

    public GeometryBase Geometry { get; }

    public ObjectAttributes Attributes { get; internal set; }

    public ObjectType ObjectType => Geometry.ObjectType;

    internal bool IsDeleted { get; set; }

    /// <summary>0 when not selected, 1 when selected.</summary>
    public int IsSelected(bool checkSubObjects) => _selected ? 1 : 0;

    /// <summary>Selects or deselects the object and raises the document's selection event.</summary>
    public bool Select(bool on)
    {
        if (IsDeleted || _selected == on)
        {
            return false;
        }

        _selected = on;
        Document.RaiseSelection(this, on);
        return true;
    }

    internal void KeepSelection(bool selected) => _selected = selected;

    internal bool Unselect()
    {
        var was = _selected;
        _selected = false;
        return was;
    }
}

public sealed class ObjectEnumeratorSettings
{
    public bool ActiveObjects { get; set; } = true;

    public bool DeletedObjects { get; set; }

    public bool HiddenObjects { get; set; }

    public bool LockedObjects { get; set; } = true;

    public bool NormalObjects { get; set; } = true;

    public bool ReferenceObjects { get; set; } = true;

    /// <summary>
    /// Reads only DeletedObjects, HiddenObjects, LockedObjects and NormalObjects, so ActiveObjects
    /// and ReferenceObjects filter nothing in this stub, unlike RhinoCommon, where they choose
    /// active and reference objects.
    /// </summary>
    internal bool Includes(RhinoObject obj)
    {
        if (obj.IsDeleted && !DeletedObjects)
        {
            return false;
        }

        return obj.Attributes.Mode switch
        {
            ObjectMode.Hidden => HiddenObjects,
            ObjectMode.Locked => LockedObjects,
            _ => NormalObjects && (obj.Attributes.Visible || HiddenObjects),
        };
    }
}

public class RhinoObjectEventArgs(RhinoDoc document, RhinoObject theObject) : EventArgs
{
    public RhinoDoc Document { get; } = document;

    public RhinoObject TheObject { get; } = theObject;
}

public class RhinoReplaceObjectEventArgs(RhinoDoc document, RhinoObject oldObject, RhinoObject newObject) : EventArgs
{
    public RhinoDoc Document { get; } = document;

    public RhinoObject OldRhinoObject { get; } = oldObject;

    public RhinoObject NewRhinoObject { get; } = newObject;
}

public class RhinoModifyObjectAttributesEventArgs(RhinoDoc document, RhinoObject rhinoObject) : EventArgs
{
    public RhinoDoc Document { get; } = document;

    public RhinoObject RhinoObject { get; } = rhinoObject;
}

/// <summary>
/// Carries no data in this stub, unlike RhinoCommon's, which reports the document, the objects and
/// whether they were selected.
/// </summary>
public class RhinoObjectSelectionEventArgs : EventArgs
{
}

public class RhinoDeselectAllObjectsEventArgs : EventArgs
{
}
