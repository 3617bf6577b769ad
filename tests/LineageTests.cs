/*
 * Drives copy, boolean and carry-over edits through the host and checks which persistent ids the
 * results get, what change type is stored and which lineage edges link them, first with both
 * lineage settings on, then with both off.
 */
using Rhino;
using RhinoGit.Core;
using RhinoGit.Models;

namespace RhinoGit.Tests;

public sealed class LineageTests : HostTest
{
    [Fact]
    public void CopyBooleanAndCarryoverLinkHistories()
    {
        var doc = OpenSaved();
        var paths = PathsOf(doc);
        Run("RhinoGitInit");
        var store = Plugin.SqliteStore;
        Guid a = Guid.Empty, b = Guid.Empty, copy = Guid.Empty, union = Guid.Empty;
        // Two size-2 boxes that overlap, spanning x 0..2 and 1..3, give the boolean below two
        // inputs.
        Edit("Box", d => { a = d.Objects.Add(Box(2)); b = d.Objects.Add(Box(2, x: 1)); });
        var pidA = Pid(doc, a);
        var pidB = Pid(doc, b);

        // The copy is added with a's attributes, so it starts with a's persistent id; the
        // collector must give it a new id and record a Copy edge back to a.
        Edit("Copy", d => copy = d.Objects.Add(Box(2, x: 10), d.Objects.FindId(a)!.Attributes));
        var pidCopy = Pid(doc, copy);
        Assert.NotEqual(pidA, pidCopy);
        var copyEdge = store.GetLineageForChild(paths, pidCopy).Single();
        Assert.Equal((pidA, LineageRelationship.Copy, "Copy"), (copyEdge.ParentPersistentId, copyEdge.Relationship, copyEdge.CommandName));

        // A union is played as one command that deletes both inputs and adds one result: the
        // result takes one input's id and is stored as a replacement of it.
        var notice = Edit("BooleanUnion", d =>
        {
            d.Objects.Delete(a, quiet: true);
            d.Objects.Delete(b, quiet: true);
            union = d.Objects.Add(Box(3));
        });
        Assert.Contains("[BooleanUnion] Result object inherits version history from removed object", notice);
        var primary = Pid(doc, union);
        // Which input becomes primary is left open; the other one must then appear as the
        // BooleanSecondary parent.
        Assert.Contains(primary, new[] { pidA, pidB });
        Assert.Equal("replaced", store.TryGetLatestObjectVersion(paths, primary)!.ChangeType);
        var secondary = store.GetLineageForChild(paths, primary).Single();
        Assert.Equal((primary == pidA ? pidB : pidA, LineageRelationship.BooleanSecondary), (secondary.ParentPersistentId, secondary.Relationship));

        Guid result = Guid.Empty;
        // Deleting without adding leaves a history waiting, which the Paste command's new object
        // takes in a later command, and which is then stored as "added" rather than "replaced".
        Assert.Contains("will try to attach the next new object's history", Edit("BooleanDifference", d => { d.Objects.Delete(union, quiet: true); d.Objects.Delete(copy, quiet: true); }));
        Assert.Contains("Linked new geometry to carried-over history", Edit("Paste", d => result = d.Objects.Add(Box(1))));
        var carried = Pid(doc, result);
        Assert.Contains(carried, new[] { primary, pidCopy });
        Assert.Equal("added", store.TryGetLatestObjectVersion(paths, carried)!.ChangeType);
    }

    [Fact]
    public void LineageSettingsOffRecordNoLinks()
    {
        var doc = OpenSaved();
        var paths = PathsOf(doc);
        Run("RhinoGitInit");
        Plugin.BooleanLineageEnabled = false;
        Plugin.LineageGraphEnabled = false;
        Guid a = Guid.Empty, b = Guid.Empty, copy = Guid.Empty, union = Guid.Empty;
        Edit("Box", d => { a = d.Objects.Add(Box(2)); b = d.Objects.Add(Box(2, x: 1)); });

        Edit("Copy", d => copy = d.Objects.Add(Box(2, x: 10), d.Objects.FindId(a)!.Attributes));
        var output = Edit("BooleanUnion", d =>
        {
            d.Objects.Delete(a, quiet: true);
            d.Objects.Delete(b, quiet: true);
            union = d.Objects.Add(Box(3));
        });

        // With both settings off, the union gets a fresh id instead of either input's, and no edge
        // or previous version links it to them.
        Assert.DoesNotContain(Pid(doc, union), new[] { Pid(doc, a), Pid(doc, b) });
        Assert.DoesNotContain("inherits version history", output);
        Assert.Empty(Plugin.SqliteStore.GetLineageForChild(paths, Pid(doc, copy)));
        Assert.Empty(Plugin.SqliteStore.GetLineageForChild(paths, Pid(doc, union)));
        Assert.True(Plugin.SqliteStore.TryGetLatestObjectVersion(paths, Pid(doc, union))!.PreviousVersionId is null);
    }

    /// <summary>
    /// Includes deleted objects because a and b are deleted by the union, and FindId finds only
    /// live ones.
    /// </summary>
    private static string Pid(RhinoDoc doc, Guid id)
        => doc.Objects.GetObjectList(new Rhino.DocObjects.ObjectEnumeratorSettings { DeletedObjects = true })
            .First(o => o.Id == id).Attributes.GetUserString(RhinoGitUserStrings.PersistentId);
}
