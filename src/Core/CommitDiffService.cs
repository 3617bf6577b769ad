/*
 * Shows a preview of one commit's changes in Rhino viewports without adding document objects. Show
 * reads the commit's change rows from the SQLite store, loads each before and after object version
 * from the blob store through the snapshot service, and hands the geometry to a private display
 * conduit. The conduit hides the live objects those changes point to, widens the view bounds to
 * fit the preview, and paints before geometry in red and after geometry in blue over the scene.
 * Hide clears the conduit and resets the recorded commit and counts, and Show calls it first, so
 * only one commit is previewed at a time. NotifyLiveObjectModified drops the preview once a hidden
 * live object is edited and raises PreviewAutoHidden.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoGit.Models;
using RhinoGit.Storage;

namespace RhinoGit.Core;

/// <summary>
/// GH-style commit diff preview. Activates a <see cref="DisplayConduit"/>
/// that paints the commit's before/after geometry in red/blue. No visible objects
/// are added or removed, so no undo record propagates and Ctrl+Z is unaffected.
/// </summary>
public sealed class CommitDiffService : ICommitDiffService, IDisposable
{
    private readonly IRepositoryResolver _resolver;
    private readonly IBlobStore _blobStore;
    private readonly ISnapshotService _snapshotService;
    private readonly ISqliteStore _sqliteStore;
    private readonly CommitDiffConduit _conduit;

    /// <summary>
    /// The document of the current preview, set only after a successful activation; Hide and
    /// SetDisplayMode use it to redraw.
    /// </summary>
    private RhinoDoc? _doc;

    public CommitDiffService(
        IRepositoryResolver resolver,
        IBlobStore blobStore,
        ISnapshotService snapshotService,
        ISqliteStore sqliteStore)
    {
        _resolver = resolver;
        _blobStore = blobStore;
        _snapshotService = snapshotService;
        _sqliteStore = sqliteStore;
        _conduit = new CommitDiffConduit();
    }

    public bool IsActive => _conduit.Enabled;
    public string? ActiveCommitId { get; private set; }
    /// <summary>
    /// These counts are of loaded entries, not change rows; for example, one change that loads only
    /// after geometry plus one that loads both gives 1 before and 2 after.
    /// </summary>
    public int LastBeforeCount { get; private set; }
    public int LastAfterCount { get; private set; }
    public CommitDiffDisplayMode DisplayMode => _conduit.DisplayMode;

    public event Action? PreviewAutoHidden;

    /// <summary>
    /// Acts only while a preview is shown and the id is one of the culled live objects; an
    /// exception from a PreviewAutoHidden handler is swallowed so it never reaches the caller.
    /// </summary>
    public void NotifyLiveObjectModified(Guid liveObjectId)
    {
        if (!_conduit.Enabled || !_conduit.HasLiveObject(liveObjectId))
        {
            return;
        }

        Hide();
        try
        {
            PreviewAutoHidden?.Invoke();
        }
        catch
        {
        }
    }

    /// <summary>
    /// A redraw is needed only while the preview is showing, since the conduit reads DisplayMode on
    /// every frame; redraw failures are ignored.
    /// </summary>
    public void SetDisplayMode(CommitDiffDisplayMode mode)
    {
        if (_conduit.DisplayMode == mode)
        {
            return;
        }

        _conduit.DisplayMode = mode;
        if (_doc is not null && _conduit.Enabled)
        {
            try { _doc.Views.Redraw(); } catch { }
        }
    }

    public void Show(RhinoDoc doc, string commitId)
    {
        ArgumentNullException.ThrowIfNull(doc);
        if (string.IsNullOrWhiteSpace(commitId))
        {
            throw new ArgumentException("commitId cannot be null or whitespace.", nameof(commitId));
        }

        // Clearing first means a failed lookup or an empty commit leaves no stale preview from an
        // earlier commit.
        Hide();

        if (!_resolver.TryResolve(doc, out var paths, out _))
        {
            return;
        }

        var changes = _sqliteStore.GetChangesForCommit(paths, commitId);
        if (changes.Count == 0)
        {
            return;
        }

        var entries = new List<CommitDiffConduit.Entry>();
        var liveIds = new HashSet<Guid>();

        foreach (var change in changes)
        {
            GeometryBase? before = null;
            GeometryBase? after = null;

            // A RhinoGuid that does not parse leaves liveId null; the entry is still drawn, but no
            // live object is hidden for it.
            Guid? liveId = null;
            if (Guid.TryParse(change.RhinoGuid, out var parsed))
            {
                liveId = parsed;
            }

            // A missing version id on either side leaves that side null, so an entry can carry
            // only before or only after geometry.
            if (!string.IsNullOrWhiteSpace(change.BeforeVersionId))
            {
                before = TryLoadGeometry(doc, paths, change.BeforeVersionId!);
            }

            if (!string.IsNullOrWhiteSpace(change.AfterVersionId))
            {
                after = TryLoadGeometry(doc, paths, change.AfterVersionId!);
            }

            // Changes where neither side loads are dropped, so they add nothing to the counts or
            // the bounding box.
            if (before is null && after is null)
            {
                continue;
            }

            entries.Add(new CommitDiffConduit.Entry(before, after, liveId));
            // Guid.Empty is kept out of the set so culling never matches the empty id.
            if (liveId is { } id && id != Guid.Empty)
            {
                liveIds.Add(id);
            }
        }

        // If every change failed to load, nothing is activated and the cleared state from Hide
        // stands.
        if (entries.Count == 0)
        {
            return;
        }

        // State is recorded only after Activate, so ActiveCommitId and the counts are set only
        // when IsActive is true.
        _conduit.Activate(entries, liveIds);
        _doc = doc;
        ActiveCommitId = commitId;
        LastBeforeCount = entries.Count(e => e.Before is not null);
        LastAfterCount = entries.Count(e => e.After is not null);
        doc.Views.Redraw();
    }

    public void Hide()
    {
        // Returns early when nothing is shown and no document is remembered, so repeated Hide
        // calls and Dispose cost nothing.
        if (!_conduit.Enabled && _doc is null)
        {
            return;
        }

        _conduit.Clear();

        if (_doc is not null)
        {
            try { _doc.Views.Redraw(); } catch { }
        }

        _doc = null;
        ActiveCommitId = null;
        LastBeforeCount = 0;
        LastAfterCount = 0;
    }

    public void Dispose() => Hide();

    /// <summary>
    /// Yields null for a missing record, a tombstone, an empty hash or an absent blob; read or
    /// restore errors are written to the command line and also yield null, so one bad version does
    /// not stop the rest of the preview. Only the restored Geometry is used, so blank attributes
    /// are passed in.
    /// </summary>
    private GeometryBase? TryLoadGeometry(RhinoDoc doc, RhinoGitPaths paths, string versionId)
    {
        var record = _sqliteStore.TryGetObjectVersion(paths, versionId);
        if (record is null || record.IsTombstone || string.IsNullOrWhiteSpace(record.ObjectHash))
        {
            return null;
        }

        if (!_blobStore.Exists(paths, record.ObjectHash))
        {
            return null;
        }

        try
        {
            var payload = _blobStore.ReadPayload(paths, record.ObjectHash);
            return _snapshotService.RestoreSnapshot(doc, payload, new ObjectAttributes()).Geometry;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"RhinoGit: commit diff load failed for version {versionId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Both colors are fully opaque; see-through shading comes from the material transparency in
    /// DrawShaded.
    /// </summary>
    private static readonly Color BeforeColor = Color.FromArgb(255, 230, 60, 60);
    private static readonly Color AfterColor = Color.FromArgb(255, 60, 130, 230);

    private sealed class CommitDiffConduit : DisplayConduit
    {
        public CommitDiffDisplayMode DisplayMode { get; set; }

        public sealed record Entry(GeometryBase? Before, GeometryBase? After, Guid? LiveId);

        private List<Entry> _entries = new();
        private HashSet<Guid> _liveIds = new();
        private BoundingBox _boundingBox = BoundingBox.Empty;

        public bool HasLiveObject(Guid id) => _liveIds.Contains(id);

        /// <summary>
        /// The entry list is copied but the liveIds set is kept by reference. The bounding box is
        /// the union of the accurate boxes of every before and after geometry, and the conduit
        /// enables only when there is at least one entry.
        /// </summary>
        public void Activate(IReadOnlyList<Entry> entries, HashSet<Guid> liveIds)
        {
            _entries = entries.ToList();
            _liveIds = liveIds;

            var bb = BoundingBox.Empty;
            foreach (var entry in _entries)
            {
                if (entry.Before is not null)
                {
                    bb.Union(entry.Before.GetBoundingBox(accurate: true));
                }
                if (entry.After is not null)
                {
                    bb.Union(entry.After.GetBoundingBox(accurate: true));
                }
            }
            _boundingBox = bb;
            Enabled = _entries.Count > 0;
        }

        public void Clear()
        {
            Enabled = false;
            _entries = new List<Entry>();
            _liveIds = new HashSet<Guid>();
            _boundingBox = BoundingBox.Empty;
        }

        /// <summary>
        /// Adding the preview's box to the scene bounds lets zoom extents and clipping take in
        /// geometry that is not in the document.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            if (_boundingBox.IsValid)
            {
                e.IncludeBoundingBox(_boundingBox);
            }
        }

        /// <summary>
        /// Hiding the live objects keeps their current shape from being drawn under or over the
        /// preview.
        /// </summary>
        protected override void ObjectCulling(CullObjectEventArgs e)
        {
            base.ObjectCulling(e);
            if (_liveIds.Count > 0)
            {
                var obj = e.RhinoObject;
                if (obj is not null && _liveIds.Contains(obj.Id))
                {
                    e.CullObject = true;
                }
            }
        }

        /// <summary>
        /// All before geometry is drawn first, then all after geometry, so blue lands over red
        /// where they overlap.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);

            var display = e.Display;

            foreach (var entry in _entries)
            {
                if (entry.Before is not null)
                {
                    DrawGeometry(display, entry.Before, BeforeColor, DisplayMode);
                }
            }

            foreach (var entry in _entries)
            {
                if (entry.After is not null)
                {
                    DrawGeometry(display, entry.After, AfterColor, DisplayMode);
                }
            }
        }

        /// <summary>
        /// Curves and points draw the same in every mode. Extrusions and surfaces are turned into
        /// breps on each draw. Other types that are neither brep nor mesh leave both null and draw
        /// nothing.
        /// </summary>
        private static void DrawGeometry(DisplayPipeline display, GeometryBase geometry, Color color, CommitDiffDisplayMode mode)
        {
            switch (geometry)
            {
                case Curve curve:
                    display.DrawCurve(curve, color);
                    return;

                case Rhino.Geometry.Point point:
                    display.DrawPoint(point.Location, PointStyle.Simple, 5, color);
                    return;
            }

            Brep? brep = geometry switch
            {
                Brep b => b,
                Extrusion ext => ext.ToBrep(),
                Surface srf => Brep.CreateFromSurface(srf),
                _ => null
            };

            Mesh? mesh = geometry as Mesh;

            // Shaded and Ghost differ only in transparency (0.55 against 0.82); wires are drawn
            // after the shading so edges stay visible on top.
            switch (mode)
            {
                case CommitDiffDisplayMode.Wireframe:
                    DrawWires(display, brep, mesh, color);
                    break;

                case CommitDiffDisplayMode.Shaded:
                    DrawShaded(display, brep, mesh, color, transparency: 0.55);
                    DrawWires(display, brep, mesh, color);
                    break;

                case CommitDiffDisplayMode.Ghost:
                    DrawShaded(display, brep, mesh, color, transparency: 0.82);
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
            // Emission is a quarter of each channel by integer division, so the before color
            // 230,60,60 gives an emission of 57,15,15.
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
    }
}
