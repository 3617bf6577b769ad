/*
 * Shows an earlier stored version of one live object as an orange overlay in the viewports while
 * leaving the document untouched. Show resolves the repository for the document, reads the
 * version's blob and rebuilds geometry through the snapshot service, then hands it to a private
 * display conduit. That conduit culls the live object and draws the ghost after the document's
 * objects. Hide, Dispose and modification notifications clear the conduit and redraw; the
 * conduit's state plus the remembered document decide whether a preview is active.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoGit.Models;
using RhinoGit.Storage;
using System;
using System.Drawing;

namespace RhinoGit.Core;

/// <summary>
/// Transient ghost-geometry preview. Displays a historical version's geometry as an
/// overlay in the viewport without modifying any live document objects.
/// </summary>
public sealed class RestorePreviewService : IRestorePreviewService, IDisposable
{
    /// <summary>
    /// Alpha is fully opaque; any see-through look comes only from the material transparency set in
    /// DrawShaded.
    /// </summary>
    private static readonly Color PreviewColor = Color.FromArgb(255, 240, 130, 30); // orange

    private readonly IRepositoryResolver _resolver;
    private readonly IBlobStore _blobStore;
    private readonly ISnapshotService _snapshotService;
    private readonly RestorePreviewConduit _conduit;
    /// <summary>
    /// Document the preview was shown in, set only after a successful activation and used for
    /// redraws; Hide resets it to null.
    /// </summary>
    private RhinoDoc? _doc;

    public RestorePreviewService(IRepositoryResolver resolver, IBlobStore blobStore, ISnapshotService snapshotService)
    {
        _resolver = resolver;
        _blobStore = blobStore;
        _snapshotService = snapshotService;
        _conduit = new RestorePreviewConduit();
    }

    public bool IsActive => _conduit.Enabled;
    public string? ActiveVersionId { get; private set; }
    /// <summary>
    /// The conduit holds Guid.Empty when cleared, and that is exposed as null.
    /// </summary>
    public Guid? PreviewedLiveObjectId => _conduit.LiveObjectId == Guid.Empty ? null : _conduit.LiveObjectId;

    public CommitDiffDisplayMode DisplayMode => _conduit.DisplayMode;

    /// <inheritdoc />
    public event Action? PreviewAutoHidden;

    /// <summary>
    /// Only the object currently previewed triggers a hide, so a ghost of stale geometry does not
    /// linger over an edited object; subscribers are then told the preview went away on its own.
    /// </summary>
    public void NotifyLiveObjectModified(Guid liveObjectId)
    {
        if (!_conduit.Enabled || _conduit.LiveObjectId != liveObjectId)
        {
            return;
        }

        Hide();
        // Handler exceptions are swallowed so a failing subscriber cannot break the caller
        // reporting the modification.
        try { PreviewAutoHidden?.Invoke(); } catch { }
    }

    public void SetDisplayMode(CommitDiffDisplayMode mode)
    {
        if (_conduit.DisplayMode == mode)
        {
            return;
        }

        _conduit.DisplayMode = mode;
        // Redraw only when a preview is on screen; otherwise the new mode is simply kept for the
        // next Show.
        if (_doc is not null && _conduit.Enabled)
        {
            try { _doc.Views.Redraw(); } catch { }
        }
    }

    /// <summary>
    /// Shows a transient ghost of the given history version for the live object, replacing
    /// any existing restore preview. Does NOT write to the live document.
    /// </summary>
    public void Show(RhinoDoc doc, RhinoObject liveObject, ObjectHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(liveObject);
        ArgumentNullException.ThrowIfNull(entry);

        // Clearing first means every early return below leaves no preview at all rather than the
        // previous one.
        Hide();
        // Tombstones and entries without a hash have no stored geometry to show.
        if (entry.IsTombstone || string.IsNullOrWhiteSpace(entry.ObjectHash))
        {
            return;
        }

        // Gives up quietly if the document has no resolvable repository or the blob is missing
        // from the store.
        if (!_resolver.TryResolve(doc, out var layout, out _)
            || !_blobStore.Exists(layout, entry.ObjectHash!))
        {
            return;
        }

        var payload = _blobStore.ReadPayload(layout, entry.ObjectHash!);
        SnapshotRestoreResult restored;
        try
        {
            restored = _snapshotService.RestoreSnapshot(doc, payload, liveObject.Attributes);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("RhinoGit: preview deserialization failed: " + ex.Message);
            return;
        }

        // Activate rejects null geometry and types outside IsSupported, clearing the conduit
        // before returning false.
        if (!_conduit.Activate(liveObject.Id, restored.Geometry))
        {
            RhinoApp.WriteLine(
                "RhinoGit: preview not supported for geometry type '" + restored.Geometry.GetType().Name + "'.");
            return;
        }

        // Recorded only after activation succeeds, so Hide's redraw targets the document actually
        // showing the ghost.
        _doc = doc;
        ActiveVersionId = entry.VersionId;
        doc.Views.Redraw();
    }

    public void Hide()
    {
        // Nothing to undo when the conduit is off and no document is remembered, which keeps the
        // repeated Hide calls from Show and Dispose cheap.
        if (!_conduit.Enabled && _doc is null)
        {
            return;
        }

        _conduit.Clear();
        if (_doc is not null)
        {
            // Redraw errors are ignored so the state reset below still runs.
            try { _doc.Views.Redraw(); } catch { }
        }

        _doc = null;
        ActiveVersionId = null;
    }

    public void Dispose() => Hide();

    /// <summary>
    /// Curves and points are drawn as they are in every mode; other types become a Brep or are used
    /// as a Mesh, and the mode picks wires only or a shaded fill under the wires.
    /// </summary>
    private static void DrawGeometry(DisplayPipeline display, GeometryBase geometry, Color color, CommitDiffDisplayMode mode)
    {
        if (geometry is Curve curve)
        {
            display.DrawCurve(curve, color);
            return;
        }

        if (geometry is Rhino.Geometry.Point point)
        {
            display.DrawPoint(point.Location, PointStyle.Simple, 5, color);
            return;
        }

        // Extrusion is matched before Surface so it goes through ToBrep; extrusions and surfaces
        // are converted again on every frame, and a null conversion result is just skipped by
        // DrawWires and DrawShaded.
        var brep = geometry switch
        {
            Brep b => b,
            Extrusion extrusion => extrusion.ToBrep(),
            Surface surface => Brep.CreateFromSurface(surface),
            _ => null
        };
        var mesh = geometry as Mesh;

        switch (mode)
        {
            case CommitDiffDisplayMode.Wireframe:
                DrawWires(display, brep, mesh, color);
                break;
            case CommitDiffDisplayMode.Shaded:
                DrawShaded(display, brep, mesh, color, 0.55);
                DrawWires(display, brep, mesh, color);
                break;
            case CommitDiffDisplayMode.Ghost:
                // Ghost uses a higher transparency than Shaded, so its fill is fainter behind the
                // same wires.
                DrawShaded(display, brep, mesh, color, 0.82);
                DrawWires(display, brep, mesh, color);
                break;
        }
    }

    private static void DrawWires(DisplayPipeline display, Brep? brep, Mesh? mesh, Color color)
    {
        if (brep is not null)
        {
            display.DrawBrepWires(brep, color);
        }

        if (mesh is not null)
        {
            display.DrawMeshWires(mesh, color);
        }
    }

    private static void DrawShaded(DisplayPipeline display, Brep? brep, Mesh? mesh, Color color, double transparency)
    {
        // Emission is a quarter of each channel with integer division, e.g. orange (240,130,30)
        // gives (60,32,7), a dim self-lit tint of the same hue.
        var material = new DisplayMaterial(color)
        {
            Transparency = transparency,
            Emission = Color.FromArgb(color.R / 4, color.G / 4, color.B / 4)
        };

        if (brep is not null)
        {
            display.DrawBrepShaded(brep, material);
        }

        if (mesh is not null)
        {
            display.DrawMeshShaded(mesh, material);
        }
    }

    private static bool IsSupported(GeometryBase geometry) =>
        geometry is Brep or Mesh or Curve or Extrusion or Surface or Rhino.Geometry.Point;

    /// <summary>
    /// Holds one preview geometry with its live object id; Enabled is switched on only by a
    /// successful Activate and off by Clear, so the fields change together.
    /// </summary>
    private sealed class RestorePreviewConduit : DisplayConduit
    {
        private GeometryBase? _geometry;
        private BoundingBox _boundingBox = BoundingBox.Empty;

        public Guid LiveObjectId { get; private set; } = Guid.Empty;

        public CommitDiffDisplayMode DisplayMode { get; set; }

        public bool Activate(Guid liveObjectId, GeometryBase? geometry)
        {
            if (geometry is null || !IsSupported(geometry))
            {
                Clear();
                return false;
            }

            _geometry = geometry;
            // The accurate bounding box is computed once here instead of on every frame.
            _boundingBox = geometry.GetBoundingBox(true);
            LiveObjectId = liveObjectId;
            Enabled = true;
            return true;
        }

        public void Clear()
        {
            Enabled = false;
            _geometry = null;
            _boundingBox = BoundingBox.Empty;
            LiveObjectId = Guid.Empty;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            // Adding the ghost's box keeps it from being clipped when it lies outside the extents
            // of the live scene.
            if (_geometry is not null && _boundingBox.IsValid)
            {
                e.IncludeBoundingBox(_boundingBox);
            }
        }

        protected override void ObjectCulling(CullObjectEventArgs e)
        {
            base.ObjectCulling(e);
            // LiveObjectId is non-empty only between Activate and Clear, so the live object
            // reappears as soon as the preview is cleared.
            if (LiveObjectId != Guid.Empty && e.RhinoObject?.Id == LiveObjectId)
            {
                // Hide the real geometry while the historical preview is shown.
                e.CullObject = true;
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);
            if (_geometry is null)
            {
                return;
            }

            // DisplayMode is read on every frame, so SetDisplayMode takes effect on the next
            // redraw.
            DrawGeometry(e.Display, _geometry, PreviewColor, DisplayMode);
        }
    }
}
