/*
 * Tests the recording rules outside the panel: how the normalizer folds one object's raw events
 * into a single change, how the lineage helpers pick primary, carry-over and secondary parents and
 * build copy edges, which commits the commit service skips, and how the identity service tells
 * copies from originals. Raw builds the event lists, with times given as seconds after a fixed
 * base time.
 */
using Rhino.DocObjects;
using RhinoGit.Core;
using RhinoGit.Models;

namespace RhinoGit.Tests;

public sealed class RecordingRuleTests : HostTest
{
    /// <summary>
    /// Raw adds seconds to this base time, so the seconds argument sets each event's place in time.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Fresh Rhino object ids each run; only their identity matters.
    /// </summary>
    private static readonly Guid A = Guid.NewGuid();
    private static readonly Guid B = Guid.NewGuid();
    private static readonly Guid C = Guid.NewGuid();

    [Fact]
    public void NormalizerMergesEachObjectsEventsIntoOneChange()
    {
        var normalizer = new PendingChangeNormalizer();

        // Both events share the default persistent id obj_1, so a delete of A then an add of B is
        // one replacement of A by B.
        var deleteThenAdd = normalizer.Normalize(new[] { Raw("deleted", 0, before: A), Raw("added", 1, after: B) }).Single();
        Assert.Equal(("replaced", B, A, B), (deleteThenAdd.ChangeType, deleteThenAdd.RhinoObjectId, deleteThenAdd.BeforeRhinoObjectId, deleteThenAdd.AfterRhinoObjectId));
        // Add then delete cancels out, and the object leaves no change at all.
        Assert.Empty(normalizer.Normalize(new[] { Raw("added", 0, after: A), Raw("deleted", 1, before: A) }));
        Assert.Equal("added", normalizer.Normalize(new[] { Raw("added", 0, after: A), Raw("deleted", 1, before: A), Raw("added", 2, after: B) }).Single().ChangeType);
        Assert.Equal("deleted", normalizer.Normalize(new[] { Raw("deleted", 0, before: A), Raw("added", 1, after: B), Raw("deleted", 2, before: B) }).Single().ChangeType);
        // Given out of order, the events are taken by time: A→B then B→C join into one A→C
        // replacement, and the trailing delete still leaves it "replaced".
        var chain = normalizer.Normalize(new[] { Raw("replaced", 1, before: B, after: C), Raw("replaced", 0, before: A, after: B), Raw("deleted", 2, before: C) }).Single();
        Assert.Equal(("replaced", A, C), (chain.ChangeType, chain.BeforeRhinoObjectId, chain.AfterRhinoObjectId));
        // A delete undone in the same batch counts as a replacement, and an attribute change is
        // absorbed by the delete or add around it.
        Assert.Equal("replaced", normalizer.Normalize(new[] { Raw("deleted", 0), Raw("undeleted", 1) }).Single().ChangeType);
        Assert.Equal("deleted", normalizer.Normalize(new[] { Raw("attributes_modified", 0), Raw("deleted", 1) }).Single().ChangeType);
        Assert.Equal("added", normalizer.Normalize(new[] { Raw("added", 0), Raw("attributes_modified", 1) }).Single().ChangeType);
        // Changes are grouped per persistent id, so two adds at the same moment stay two changes.
        Assert.Equal(2, normalizer.Normalize(new[] { Raw("added", 0, pid: "obj_1"), Raw("added", 0, pid: "obj_2") }).Count);
    }

    [Fact]
    public void CrossObjectLineageChoosesPrimaryCarryoverAndSecondaryEdges()
    {
        // Command names match with or without the leading underscore and in any case.
        Assert.True(CrossObjectLineageHelper.IsBooleanLineageCommand("_BooleanUnion"));
        Assert.True(CrossObjectLineageHelper.IsBooleanDifferenceCommand("_booleandifference"));
        Assert.False(CrossObjectLineageHelper.IsBooleanLineageCommand("Move"));
        // Deletes at seconds 0, 2 and 5 around an add at 3.
        var changes = new[] { Raw("deleted", 0, pid: "p1"), Raw("deleted", 2, pid: "p2"), Raw("added", 3, pid: "new"), Raw("deleted", 5, pid: "p3") };

        // p2 is the latest delete before the add at 3; p3 comes after it and p1 earlier.
        Assert.Equal("p2", CrossObjectLineageHelper.SelectPrimaryDeletedPersistentIdForNewGeometry(changes, new[] { "p1", "p2", "p3" }, "new"));
        // With no add for the given id, p1, deleted at 0, is picked over p3, deleted at 5.
        Assert.Equal("p1", CrossObjectLineageHelper.SelectPrimaryDeletedPersistentIdForNewGeometry(changes, new[] { "p3", "p1" }, "missing"));
        Assert.Equal("p3", CrossObjectLineageHelper.SelectPrimaryDeletedPersistentIdForNewGeometry(changes, new[] { "p3" }, "new"));
        // From deletes alone, p3, deleted last at 5, carries the history; an empty candidate list
        // throws.
        Assert.Equal("p3", CrossObjectLineageHelper.SelectCarryoverPersistentIdFromDeletesOnly(changes, new[] { "p1", "p3", "p2" }));
        Assert.Throws<ArgumentException>(() => CrossObjectLineageHelper.SelectCarryoverPersistentIdFromDeletesOnly(changes, Array.Empty<string>()));

        // The primary p1 is left out, the blank id and the second p2 are dropped, and the command
        // name loses its underscore.
        var edges = CrossObjectLineageHelper.ComputeBooleanSecondaryEdges("_BooleanUnion", "p1", new[] { "p1", "p2", " ", "p2", "p3" });
        Assert.Equal(new[] { new PendingLineageEdge("p1", "p2", LineageRelationship.BooleanSecondary, "BooleanUnion"), new PendingLineageEdge("p1", "p3", LineageRelationship.BooleanSecondary, "BooleanUnion") }, edges);
        // A single input that isn't the primary gives no edges, and neither does a missing
        // primary.
        Assert.Empty(CrossObjectLineageHelper.ComputeBooleanSecondaryEdges("BooleanUnion", "p1", new[] { "p2" }));
        Assert.Empty(CrossObjectLineageHelper.ComputeBooleanSecondaryEdges("BooleanUnion", null, new[] { "p1", "p2" }));
    }

    [Fact]
    public void CopyEdgeNeedsTwoDifferentIds()
    {
        // The edge runs from the new child to the old parent, with the underscore stripped from
        // the command name.
        Assert.Equal(new PendingLineageEdge("new", "old", LineageRelationship.Copy, "Copy"), CopyLineageHelper.TryBuildCopyEdge("new", "old", "_Copy"));
        Assert.Null(CopyLineageHelper.TryBuildCopyEdge("same", "same", "Copy"));
        Assert.Null(CopyLineageHelper.TryBuildCopyEdge("new", " ", "Copy"));
        // A blank command name still gives an edge, only with no command name on it.
        Assert.Null(CopyLineageHelper.TryBuildCopyEdge("new", "old", " ")!.CommandName);
    }

    [Fact]
    public void CommitServiceSkipsUnchangedModifiesAndRepeatedDeletes()
    {
        var doc = OpenSaved();
        Run("RhinoGitInit");
        Guid id = Guid.Empty;
        Edit("Box", d => id = d.Objects.Add(Box(1)));
        var pid = doc.Objects.FindId(id)!.Attributes.GetUserString(RhinoGitUserStrings.PersistentId);
        var service = Plugin.CommitService;
        // The session is built by hand so commits can be made straight through the service,
        // without any command running.
        var session = new CommandSession("Test", T0, doc.RuntimeSerialNumber);

        // The attribute change alters nothing stored, so no commit is made; an add with no
        // persistent id is skipped the same way.
        Assert.Null(service.TryCommit(doc, session, new[] { new PendingChange("attributes_modified", id, pid, T0) }));
        Assert.Equal("added=1", service.TryCommit(doc, session, new[] { new PendingChange("added", id, pid, T0) })!.Message);
        Assert.Null(service.TryCommit(doc, session, new[] { new PendingChange("added", id, null, T0) }));
        // A delete is recorded once; repeating it finds the object already deleted and commits
        // nothing.
        Assert.Equal("deleted=1", service.TryCommit(doc, session, new[] { new PendingChange("deleted", id, pid, T0, BeforeRhinoObjectId: id) })!.Message);
        Assert.Null(service.TryCommit(doc, session, new[] { new PendingChange("deleted", id, pid, T0, BeforeRhinoObjectId: id) }));
        // Three stored versions: the Box command's add, the direct add and the single delete.
        Assert.Equal(3, Plugin.SqliteStore.GetObjectHistory(PathsOf(doc), pid).Count);
    }

    [Fact]
    public void IdentityServiceGivesCopiesANewIdAndKeepsTheOriginal()
    {
        var doc = OpenSaved();
        var identity = Plugin.ObjectIdentityService;
        var attributes = new ObjectAttributes();
        attributes.SetUserString(RhinoGitUserStrings.PersistentId, "obj_original");
        // Both objects are added with the same attributes, so each starts out with obj_original.
        var original = doc.Objects.FindId(doc.Objects.Add(Box(1), attributes))!;
        var copy = doc.Objects.FindId(doc.Objects.Add(Box(1), attributes))!;
        // The first holder keeps the id; the second gets a new one and records obj_original as the
        // id it was copied from.
        Assert.Equal("obj_original", identity.GetPersistentId(original));
        Assert.NotEqual("obj_original", identity.GetPersistentId(copy));
        Assert.Equal("obj_original", copy.Attributes.GetUserString(RhinoGitUserStrings.CopiedFromPersistentId));

        // A preferred id is granted when the only other holder, the original, is the one named as
        // ignored.
        Assert.Equal("obj_original", identity.EnsurePersistentId(doc, copy, preferredPersistentId: "obj_original", ignoredDuplicateRhinoObjectId: original.Id));
        PendingLineageEdge? reported = null;
        // Without a preference the clash returns, so the copy gets a fresh id and reports a Copy
        // edge to obj_original.
        var copyId = identity.EnsurePersistentId(doc, copy, reportLineage: edge => reported = edge, commandName: "Copy");

        Assert.NotEqual("obj_original", copyId);
        Assert.Equal(copyId, identity.GetPersistentId(copy));
        Assert.Equal(new PendingLineageEdge(copyId, "obj_original", LineageRelationship.Copy, "Copy"), reported);
        Assert.Equal("obj_original", identity.EnsurePersistentId(doc, original));
        // Once the original is deleted no live object holds obj_original, so a new object with the
        // same attributes keeps it.
        doc.Objects.Delete(original.Id, quiet: true);
        var third = doc.Objects.FindId(doc.Objects.Add(Box(1), attributes))!;
        Assert.Equal("obj_original", identity.GetPersistentId(third));
    }

    /// <summary>
    /// The object id is the after id, else the before id, else A; the persistent id defaults to
    /// obj_1, so events group together unless told otherwise.
    /// </summary>
    private static PendingChange Raw(string type, int second, string pid = "obj_1", Guid? before = null, Guid? after = null)
        => new(type, after ?? before ?? A, pid, T0.AddSeconds(second), before, after);
}
