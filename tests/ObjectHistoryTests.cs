/*
 * Exercises the object history tab of the panel end to end: selecting an object lists its stored
 * versions, selecting a row shows a diff and draws a preview on the text screen, and the restore
 * button reverts the object after any question, recording its own commit. Each test builds its
 * history through HostTest's command helpers, so every edit is recorded as the collector would
 * record a user command.
 */
using Eto.Forms;
using Rhino;
using Rhino.UI;
using RhinoGit.Core;

namespace RhinoGit.Tests;

public sealed class ObjectHistoryTests : HostTest
{
    [Fact]
    public void SelectedObjectShowsItsHistoryDiffMetricsAndPreview()
    {
        // Two versions: added by Box at size 2, then replaced by Scale at size 4.
        var (doc, id) = BoxWithVersions(2, 4);
        Run("RhinoGit");
        Assert.Contains("Select one live object in the viewport.", Ui.Text(doc));

        // Select raises the document's selection event, and the already open panel follows it
        // without a refresh.
        doc.Objects.FindId(id)!.Select(true);

        var text = Ui.Text(doc);
        Assert.Contains("| Time | Change | Command | Version | Content hash | Bounding box |", text);
        // Rows run newest first, each with its bounding box as min -> max corner.
        Assert.Matches(@"Replaced \| Scale .*\[0,0,0\] -> \[4,4,4\]\s+.*Added \| Box .*\[0,0,0\] -> \[2,2,2\]", text);

        // Row 0 is the size-4 version, compared with the size-2 one before it: volume 2³=8 to
        // 4³=64, area 6·2²=24 to 6·4²=96, each side +2.
        Ui.Grid(doc).SelectRow(0);

        text = Ui.Text(doc);
        Assert.Contains("BoundingBox size changed (Δx=+2, Δy=+2, Δz=+2)", text);
        Assert.Contains("Volume: 8 -> 64", text);
        Assert.Contains("Area: 24 -> 96", text);
        // While previewing, the live object is culled and the stored version is drawn as orange
        // wires; ViewTable.Screen holds the last redraw as text.
        Assert.Contains($"cull {id} Brep", doc.Views.Screen);
        Assert.Contains("DrawBrepWires rgb(240,130,30) box 0,0,0 .. 4,4,4", doc.Views.Screen);
        // Ghost switches the preview from wires to a shaded, mostly transparent draw.
        Ui.DisplayMode(doc, "Ghost");
        Assert.Contains("DrawBrepShaded rgb(240,130,30) box 0,0,0 .. 4,4,4 transparency 0.82", doc.Views.Screen);

        // Editing the previewed object ends the preview, so the live object is no longer culled.
        Edit("Move", d => d.Objects.Replace(id, Box(4, x: 1), quiet: true));

        Assert.False(Plugin.RestorePreviewService.IsActive);
        Assert.DoesNotContain("cull", doc.Views.Screen);
        Assert.Contains("Preview auto-hidden because the object was edited.", Ui.Text(doc));
    }

    [Fact]
    public void RestoreButtonRevertsTheObjectAsksOnConflictAndRecordsACommit()
    {
        // Three versions, sizes 2, 4 and 6; row 2 is the oldest, size 2, and the panel flags a
        // conflict as soon as that row is previewed.
        var (doc, id) = BoxWithVersions(2, 4, 6);
        doc.Objects.FindId(id)!.Select(true);
        Run("RhinoGit");
        Ui.Grid(doc).SelectRow(2);
        Assert.Contains("CONFLICT: Previewing", Ui.Text(doc));

        // No answer is queued, so the conflict question is not accepted and the box keeps its
        // size-6 geometry.
        Ui.Button(doc, "Restore selected version").PerformClick();

        Assert.Equal("Restore - conflict detected", HeadlessPlatform.MessageBoxes.Last().Caption);
        Assert.Contains("Restore cancelled.", Ui.Text(doc));
        Assert.Equal(6, doc.Objects.FindId(id)!.Geometry.GetBoundingBox(true).Max.X);

        Ui.Grid(doc).SelectRow(2);
        // Queues an Ok for the next message box, so this click goes through the conflict question.
        HeadlessPlatform.Answer(DialogResult.Ok);
        Ui.Button(doc, "Restore selected version").PerformClick();

        Assert.Equal(2, doc.Objects.FindId(id)!.Geometry.GetBoundingBox(true).Max.X);
        // The restore is committed under its own command name; recent commits come newest first,
        // and the tab shows the first 12 characters of the commit id.
        var latest = Plugin.SqliteStore.GetRecentCommits(PathsOf(doc))[0];
        Assert.Equal(("RhinoGitRevertObject", "reverted=1"), (latest.CommandName, latest.Message));
        var text = Ui.Text(doc);
        Assert.Contains("Reverted | RhinoGitRevertObject", text);
        Assert.Contains("in commit " + latest.Id[..12], text);
    }

    [Fact]
    public void AncestorRowsFollowTheDirectRowsAndRestoreAfterTheirOwnQuestion()
    {
        var (doc, id) = BoxWithVersions(2);
        Guid copy = Guid.Empty;
        // The copy gets a new id and a Copy edge to the box, so its one own version is listed
        // first, then the box's version as an ancestor row marked ↪.
        Edit("Copy", d => copy = d.Objects.Add(Box(3, x: 10), d.Objects.FindId(id)!.Attributes));
        doc.Objects.FindId(copy)!.Select(true);
        Run("RhinoGit");

        Assert.Matches(@"Added \| Copy .*\s+.*↪ Added \(copy\) \| Box", Ui.Text(doc));
        Assert.Contains("Loaded 1 direct version(s) + 1 ancestor version(s)", Ui.Text(doc));
        // Row 1 is the box's size-2 version; restoring it onto the size-3 copy asks its own
        // lineage question first.
        Ui.Grid(doc).SelectRow(1);
        Ui.Button(doc, "Restore selected version").PerformClick();

        Assert.Equal("Restore via lineage", HeadlessPlatform.MessageBoxes.Last().Caption);
        Assert.Equal(2, doc.Objects.FindId(copy)!.Geometry.GetBoundingBox(true).Max.X, 6);
        Assert.Contains("reverted live", Ui.Text(doc));
    }

    [Fact]
    public void TabExplainsSelectionTrackingAndMissingDatabase()
    {
        // No init yet, so selecting an object finds no database.
        var doc = OpenSaved();
        var a = doc.Objects.Add(Box(1));
        var b = doc.Objects.Add(Box(1, x: 2));
        Run("RhinoGit");
        doc.Objects.FindId(a)!.Select(true);
        Assert.Contains("No RhinoGit database found next to this document.", Ui.Text(doc));

        // Selecting b adds to the selection, leaving two objects selected.
        doc.Objects.FindId(b)!.Select(true);
        Assert.Contains("Select exactly one live object.", Ui.Text(doc));

        Ui.Button(doc, "Open Status tab").PerformClick();
        Assert.Contains("<Status>", Ui.Text(doc));
        Ui.Panel(doc).ShowObjectHistoryTab();
        // Leaves only b selected; b was added before init, so once the database exists it still
        // has no stored history.
        doc.Objects.FindId(a)!.Select(false);
        Ui.Button(doc, "Run RhinoGitInit").PerformClick();
        Assert.True(File.Exists(PathsOf(doc).DatabasePath));
        Ui.Button(doc, "Refresh").PerformClick();
        Assert.Contains("No persisted history yet for", Ui.Text(doc));

        doc.Objects.UnselectAll();
        var attributes = doc.Objects.FindId(a)!.Attributes.Duplicate();
        attributes.DeleteUserString(RhinoGitUserStrings.PersistentId);
        // The guard is held so the collector does not react to the removed id, leaving a with no
        // persistent id.
        using (Plugin.EventGuard.Enter())
        {
            doc.Objects.ModifyAttributes(a, attributes, quiet: true);
        }

        doc.Objects.FindId(a)!.Select(true);
        Ui.Button(doc, "Refresh").PerformClick();
        Assert.Contains("PersistentId: (not assigned yet)", Ui.Text(doc));
        Assert.Contains("This object has no RhinoGit.PersistentId yet.", Ui.Text(doc));
    }

    [Fact]
    public void RestorableVersionsLeaveOutTombstonesAndTheCurrentVersion()
    {
        var (doc, id) = BoxWithVersions(2, 4, 6);
        var pid = doc.Objects.FindId(id)!.Attributes.GetUserString(RhinoGitUserStrings.PersistentId);
        // After the delete the newest record is a tombstone, so the three earlier versions are all
        // returned, newest first.
        Edit("Delete", d => d.Objects.Delete(id, quiet: true));

        Assert.True(Plugin.RevertService.TryGetRestorableVersions(doc, pid, 10, out var versions, out _));

        Assert.Equal(new[] { "replaced", "replaced", "added" }, versions.Select(v => v.ChangeType));
        Assert.False(Plugin.RevertService.TryGetRestorableVersions(RhinoDoc.Open(null), pid, 10, out _, out var error));
        Assert.Contains("saved .3dm", error);
    }
}
