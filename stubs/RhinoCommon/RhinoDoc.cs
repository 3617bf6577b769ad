// Stand-in for the Rhino host: documents, their tables and the static document events.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public sealed class RhinoDoc
{
    private static readonly List<RhinoDoc> OpenDocuments = new();
    private static uint _nextSerialNumber = 1;
    private uint _undoRecordSerialNumber;

    private RhinoDoc(string? path)
    {
        Path = path is null ? null : System.IO.Path.GetFullPath(path);
        RuntimeSerialNumber = _nextSerialNumber++;
        Objects = new ObjectTable(this);
        Views = new ViewTable(this);
    }

    public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;

    public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;

    public static event EventHandler<RhinoObjectEventArgs>? UndeleteRhinoObject;

    public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;

    public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;

    public static event EventHandler<RhinoObjectSelectionEventArgs>? SelectObjects;

    public static event EventHandler<RhinoObjectSelectionEventArgs>? DeselectObjects;

    public static event EventHandler<RhinoDeselectAllObjectsEventArgs>? DeselectAllObjects;

    public static RhinoDoc? ActiveDoc { get; private set; }

    /// <summary>The saved .3dm path, or null for a document that was never saved.</summary>
    public string? Path { get; }

    public uint RuntimeSerialNumber { get; }

    public ObjectTable Objects { get; }

    public LayerTable Layers { get; } = new();

    public MaterialTable Materials { get; } = new();

    public LinetypeTable Linetypes { get; } = new();

    public ViewTable Views { get; }

    /// <summary>Opens a document saved at the path (null: a new unsaved one) and makes it the active document.</summary>
    public static RhinoDoc Open(string? path)
    {
        var doc = new RhinoDoc(path);
        OpenDocuments.Add(doc);
        ActiveDoc = doc;
        return doc;
    }

    /// <summary>Closes the document; the last other open document becomes the active one.</summary>
    public void Close()
    {
        OpenDocuments.Remove(this);
        ActiveDoc = OpenDocuments.LastOrDefault();
    }

    public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber)
        => OpenDocuments.FirstOrDefault(doc => doc.RuntimeSerialNumber == serialNumber);

    internal static void CloseAll()
    {
        OpenDocuments.Clear();
        ActiveDoc = null;
    }

    /// <summary>
    /// Undo records are only numbered here and nothing is stored for Undo, unlike Rhino, which
    /// records the document changes.
    /// </summary>
    public uint BeginUndoRecord(string description) => ++_undoRecordSerialNumber;

    public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber <= _undoRecordSerialNumber;

    internal void RaiseAdd(RhinoObject obj) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(this, obj));

    internal void RaiseDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(this, obj));

    internal void RaiseUndelete(RhinoObject obj) => UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(this, obj));

    internal void RaiseReplace(RhinoObject oldObject, RhinoObject newObject)
        => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, oldObject, newObject));

    internal void RaiseModifyAttributes(RhinoObject obj)
        => ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, obj));

    internal void RaiseSelection(RhinoObject obj, bool selected)
        => (selected ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs());

    internal void RaiseDeselectAll() => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs());
}
