/*
 * Tests how past object states are described and restored. The diff and metric tests use in-memory
 * records only. The snapshot test checks what a restore keeps from the stored and from the live
 * attributes. The revert tests use a box whose history BoxHistory builds from successive sizes,
 * and check what a preview counts and what a revert refuses.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoGit.Core;
using RhinoGit.Models;

namespace RhinoGit.Tests;

public sealed class RestoreRuleTests : HostTest
{
    [Fact]
    public void DiffServiceDescribesAddDeleteMoveAndAttributeChanges()
    {
        var diff = new DiffService();
        // Base entry: bounding box from 0,0,0, geometry hash g1, attributes hash a1, layer
        // Default, no name.
        var box = Entry(bboxMax: "2,2,2");

        var added = diff.Compare(null, box);
        Assert.Equal("Object added", added.Summary);
        Assert.Equal(new[] { "Added: type=Brep, layer=Default, name=<none>", "BoundingBox: <none> -> min=(0,0,0) max=(2,2,2)" }, added.Lines);
        Assert.Equal(new[] { "Deleted: type=Brep, layer=Default, name=<none>" }, diff.Compare(box, box with { IsTombstone = true }).Lines);
        // Identical entries return the shared Empty instance.
        Assert.Same(SemanticDiff.Empty, diff.Compare(box, box));

        // min 0→1 and max 2→3 move the center from (1,1,1) to (2,1,1), so Δx=+1; the hash change
        // adds its own line and its own word in the summary.
        var moved = diff.Compare(box, box with { BoundingBoxMin = "1,0,0", BoundingBoxMax = "3,2,2", GeometryHash = "g2" });
        Assert.Equal(new[] { "BoundingBox center moved (Δx=+1, Δy=0, Δz=0)", "Geometry hash: g1 -> g2" }, moved.Lines);
        Assert.Equal("BoundingBox, Geometry changed", moved.Summary);

        // Layer and name lines stand in for the attributes-hash change; with only the hash
        // different, the summary falls back to Attributes changed.
        var renamed = diff.Compare(box, box with { Name = "door", LayerName = "Walls", AttributesHash = "a2" });
        Assert.Equal(new[] { "Layer: Default -> Walls", "Name: <none> -> door" }, renamed.Lines);
        Assert.Equal("Layer, Name changed", renamed.Summary);
        Assert.Equal("Attributes changed", diff.Compare(box, box with { AttributesHash = "a2" }).Summary);
        // An unparsable max leaves no after box, which is reported as removed.
        Assert.Contains("BoundingBox: removed", diff.Compare(box, box with { BoundingBoxMax = "bad" }).Lines);
    }

    [Fact]
    public void MetricLinesListWhatDiffers()
    {
        var lines = new List<string>();
        var box = new GeometryMetrics("Brep", BrepFaceCount: 6, BrepEdgeCount: 12, Volume: 8, Area: 24);

        // With no after metrics nothing is appended; the Brep line that follows comes from the
        // reversed call, which describes the after metrics.
        GeometryMetricsDiff.AppendMetricLines(box, null, lines);
        GeometryMetricsDiff.AppendMetricLines(null, box, lines);
        // A volume difference of 1e-12 adds no line, and the area is printed to three decimals,
        // 96.12345 as 96.123.
        GeometryMetricsDiff.AppendMetricLines(box, box with { Volume = 8 + 1e-12, Area = 96.12345 }, lines);
        GeometryMetricsDiff.AppendMetricLines(box, new GeometryMetrics("Curve", CurveLength: 5), lines);
        GeometryMetricsDiff.AppendMetricLines(null, new GeometryMetrics("Point"), lines);

        Assert.Equal(new[]
        {
            "Geometry (Brep): 6 faces, 12 edges, vol 8, area 24",
            "Area: 24 -> 96.123",
            "Geometry kind: Brep -> Curve",
            "Brep faces: 6 -> <none>",
            "Brep edges: 12 -> <none>",
            "Volume: 8 -> <none>",
            "Area: 24 -> <none>",
            "Curve length: <none> -> 5",
            "Geometry (Point): (no numeric metrics)",
        }, lines);
    }

    [Fact]
    public void SnapshotsRoundTripKeepingBookkeepingStringsAndWarnAboutMissingLayers()
    {
        var doc = OpenSaved();
        var walls = doc.Layers.Add(new Layer { Name = "Walls" });
        var attributes = new ObjectAttributes { Name = "door", LayerIndex = walls };
        attributes.SetUserString("material", "oak");
        // A line from (0,0,0) to (3,4,0) has length 5 and that bounding box.
        var obj = doc.Objects.FindId(doc.Objects.Add(new LineCurve(new Point3d(0, 0, 0), new Point3d(3, 4, 0)), attributes))!;
        var snapshots = Plugin.SnapshotService;

        var snapshot = snapshots.CreateSnapshot(doc, obj);
        var stamped = obj.Attributes.Duplicate();
        stamped.SetUserString(RhinoGitUserStrings.LastCommit, "commit_x");
        doc.Objects.ModifyAttributes(obj.Id, stamped, quiet: true);
        // Stamping LastCommit leaves AttributesHash unchanged, so bookkeeping strings are kept out
        // of the hash.
        Assert.Equal(snapshot.AttributesHash, snapshots.CreateSnapshot(doc, doc.Objects.FindId(obj.Id)!).AttributesHash);
        Assert.Equal(("Curve", "door", "Walls", "0,0,0", "3,4,0"), (snapshot.ObjectType, snapshot.Name, snapshot.LayerName, snapshot.BoundingBoxMin, snapshot.BoundingBoxMax));
        Assert.True(snapshots.TryComputeGeometryMetrics(snapshot.Payload, out var metrics));
        Assert.Equal(("Curve", 5.0), (metrics!.Kind, metrics.CurveLength!.Value));

        var live = new ObjectAttributes { Name = "other" };
        live.SetUserString(RhinoGitUserStrings.PersistentId, "obj_live");
        live.SetUserString("finish", "matte");
        // The restored result keeps the stored name, layer and material string, and keeps the live
        // PersistentId; the live-only finish string reads back empty.
        var restored = snapshots.RestoreSnapshot(doc, snapshot.Payload, live);
        Assert.Equal(5, ((Curve)restored.Geometry!).GetLength(), 9);
        Assert.Equal(("door", walls, "obj_live", "oak", string.Empty), (restored.Attributes!.Name, restored.Attributes.LayerIndex, restored.Attributes.GetUserString(RhinoGitUserStrings.PersistentId), restored.Attributes.GetUserString("material"), restored.Attributes.GetUserString("finish")));
        Assert.Empty(restored.Warnings);

        var elsewhere = RhinoDoc.Open(Path.Combine(Folder, "other.3dm"));
        // other.3dm has no Walls layer, so the layer index falls back to 0 and a warning is
        // returned.
        var moved = snapshots.RestoreSnapshot(elsewhere, snapshot.Payload, new ObjectAttributes());
        Assert.Equal(0, moved.Attributes!.LayerIndex);
        Assert.Equal(new[] { "Stored layer 'Walls' was not found; kept the current live layer." }, moved.Warnings);
    }

    [Fact]
    public void PreviewCountsTheVersionsARestoreWouldOverwrite()
    {
        // Three sizes give three versions, newest first: history[0] is the current size 6 and
        // history[2] is the oldest.
        var (doc, id, history) = BoxHistory(2, 4, 6);
        var obj = doc.Objects.FindId(id)!;
        var revert = Plugin.RevertService;

        // The oldest lies two versions back and conflicts; one intermediate version (history[1])
        // does not.
        var oldest = revert.PreviewRevertObject(doc, obj, history[2]);
        Assert.Equal((true, 2, history[0].VersionId), (oldest.HasConflict, oldest.IntermediateVersionCount, oldest.CurrentVersionId));
        Assert.Contains("2 newer version(s)", oldest.Reason);
        Assert.Equal((false, 1), (revert.PreviewRevertObject(doc, obj, history[1]).HasConflict, revert.PreviewRevertObject(doc, obj, history[1]).IntermediateVersionCount));
        Assert.Equal((false, 0), (revert.PreviewRevertObject(doc, obj, history[0]).HasConflict, revert.PreviewRevertObject(doc, obj, history[0]).IntermediateVersionCount));
    }

    [Fact]
    public void RevertObjectRefusesWhatItCannotRestore()
    {
        var (doc, id, history) = BoxHistory(2, 4);
        var revert = Plugin.RevertService;
        Guid other = Guid.Empty;
        Edit("Box", d => other = d.Objects.Add(Box(1, x: 5)));
        var obj = doc.Objects.FindId(id)!;

        // Reverting to the current version is a Nothing result, not an error.
        var current = revert.RevertObject(doc, obj, history[0]);
        Assert.Equal((Result.Nothing, "selected version already matches the current persisted state."), (current.CommandResult, current.Message));
        var tombstone = revert.RevertObject(doc, obj, history[1] with { IsTombstone = true });
        Assert.Equal(Result.Nothing, tombstone.CommandResult);
        Assert.Contains("does not have a restorable snapshot blob", tombstone.Message);
        // The other box has no link to this history, so reverting it fails.
        var stranger = revert.RevertObject(doc, doc.Objects.FindId(other)!, history[1]);
        Assert.Equal(Result.Failure, stranger.CommandResult);
        Assert.Contains("is not an ancestor of the selected live object", stranger.Message);

        var untracked = obj.Attributes.Duplicate();
        untracked.DeleteUserString(RhinoGitUserStrings.PersistentId);
        // The edit is made inside the event guard, so the object stays without a persistent id for
        // the check that follows.
        using (Plugin.EventGuard.Enter())
        {
            doc.Objects.ModifyAttributes(id, untracked, quiet: true);
        }

        Assert.Equal("selected object has no RhinoGit.PersistentId yet.", revert.RevertObject(doc, doc.Objects.FindId(id)!, history[1]).Message);
        // None of the refused reverts touched the geometry; the box still ends at its size-4
        // extent.
        Assert.Equal(4, doc.Objects.FindId(id)!.Geometry.GetBoundingBox(true).Max.X);
    }

    private (RhinoDoc Doc, Guid Id, IReadOnlyList<ObjectHistoryEntry> History) BoxHistory(params double[] sizes)
    {
        var (doc, id) = BoxWithVersions(sizes);
        var pid = doc.Objects.FindId(id)!.Attributes.GetUserString(RhinoGitUserStrings.PersistentId);
        return (doc, id, Plugin.SqliteStore.GetObjectHistory(PathsOf(doc), pid));
    }

    /// <summary>
    /// Fixed hashes, layer and type, so each test varies only the fields it names.
    /// </summary>
    private static ObjectHistoryEntry Entry(string bboxMax)
        => new("ver_1", "obj_1", "commit_1", DateTime.UtcNow, "Box", "added", "h1", "g1", "a1", "0,0,0", bboxMax, "Brep", "Default", null, false);
}
