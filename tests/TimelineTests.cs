/*
 * Drives the timeline tab and the revert and diff-preview services behind it, on the Box, Scale,
 * Move history that ThreeCommits builds. Panel state is read as text through Ui, dialog answers
 * are queued through HeadlessPlatform, and drawing is checked in the text of doc.Views.Screen.
 * Later tests break the setup with a locked object or a trigger that aborts commit inserts. They
 * check that a failed revert puts the objects back and records no commit.
 */
using Eto.Forms;
using Microsoft.Data.Sqlite;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;
using RhinoGit.Core;

namespace RhinoGit.Tests;

public sealed class TimelineTests : HostTest
{
    [Fact]
    public void TimelineListsCommitsByPagesAndShowsTheChangesOfOne()
    {
        var doc = OpenSaved();
        Run("RhinoGit");
        Ui.Panel(doc).ShowTimelineTab();
        // Before init the tab reports that no repository exists; after init and Refresh the commit
        // list is empty.
        Assert.Contains("No repository yet.", Ui.Text(doc));
        Run("RhinoGitInit");
        Ui.Button(doc, "Refresh").PerformClick();
        Assert.Contains("No commits yet.", Ui.Text(doc));
        var (a, b, _) = ThreeCommits(doc);
        // Three commits plus 48 moves make 51, so the first page of 50 leaves one for Load more,
        // which then disables itself.
        for (var i = 0; i < 48; i++)
        {
            Edit("Move", d => d.Objects.Replace(a, Box(1, x: i), quiet: true));
        }

        Ui.Button(doc, "Refresh").PerformClick();
        Assert.Contains("[Load more]  50 commits loaded (more available)", Ui.Text(doc));
        Ui.Button(doc, "Load more").PerformClick();
        Assert.Contains("[Load more] (disabled)  51 commit(s) loaded", Ui.Text(doc));

        // Rows are newest first, so of 51 rows, index 49 is Scale. It has three changes, and both
        // of its replaced objects were edited later.
        Ui.Grid(doc).SelectRow(49);

        var text = Ui.Text(doc);
        Assert.Contains("· Scale · 3 change(s) · 2 conflict(s) — added=1, replaced=2", text);
        Assert.Matches(@"replaced \| obj_\w+ \| ver_\w+ \| ver_\w+ \| CONFLICT — modified after this commit", text);
        // The added row has no version before it and no conflict mark.
        Assert.Matches(@"added \| obj_\w+ \| \(none\) \| ver_\w+ \|  \|", text);
    }

    [Fact]
    public void DiffPreviewDrawsBeforeRedAndAfterBlueUntilAnObjectOfTheCommitIsEdited()
    {
        var doc = OpenSaved();
        Run("RhinoGitInit");
        var (a, b, c) = ThreeCommits(doc);
        Run("RhinoGit");
        Ui.Panel(doc).ShowTimelineTab();

        // Row 1 is Scale: a and b before gives 2 layers, and a, b, c after gives 3; every object
        // of the commit is culled from normal drawing.
        Ui.Grid(doc).SelectRow(1);

        Assert.Contains("[Hide preview]", Ui.Text(doc));
        Assert.Contains("2 before / 3 after geometry layer(s)", Ui.Text(doc));
        foreach (var id in new[] { a, b, c })
        {
            Assert.Contains($"cull {id} Brep", doc.Views.Screen);
        }

        // The before state is drawn red and the after state blue: a grows from 0..1 to 0..2.
        Assert.Contains("DrawBrepWires rgb(230,60,60) box 0,0,0 .. 1,1,1", doc.Views.Screen);
        Assert.Contains("DrawBrepWires rgb(60,130,230) box 0,0,0 .. 2,2,2", doc.Views.Screen);
        Ui.DisplayMode(doc, "Shaded");
        // Shaded mode draws the after boxes transparent, here c's box at 9..10.
        Assert.Contains("DrawBrepShaded rgb(60,130,230) box 9,0,0 .. 10,1,1 transparency 0.55", doc.Views.Screen);
        Ui.Button(doc, "Hide preview").PerformClick();
        Assert.Equal(string.Empty, doc.Views.Screen);
        Ui.Button(doc, "Preview diff").PerformClick();
        Assert.Contains("cull", doc.Views.Screen);

        // c belongs to Scale, so editing it hides the preview and shows the notice.
        Edit("Move", d => d.Objects.Replace(c, Box(1, x: 20), quiet: true));

        Assert.Equal(string.Empty, doc.Views.Screen);
        Assert.Contains("Diff preview auto-hidden because an object from this commit was edited.", Ui.Text(doc));
        Assert.Contains("[Preview diff]", Ui.Text(doc));
    }

    [Fact]
    public void RevertCommitAsksItsQuestionsAndRevertsAsAnswered()
    {
        var doc = OpenSaved();
        Run("RhinoGitInit");
        var (a, b, c) = ThreeCommits(doc);
        Run("RhinoGit");
        Ui.Panel(doc).ShowTimelineTab();

        // Row 0 is Move; with no answer queued, the confirmation shows and b is left at its moved
        // extent.
        Ui.Grid(doc).SelectRow(0);
        Ui.Button(doc, "Revert this commit").PerformClick();
        Assert.Equal("Revert commit", HeadlessPlatform.MessageBoxes.Last().Caption);
        Assert.Equal(4, MaxX(doc, b));

        Ui.Grid(doc).SelectRow(1);
        // Answers are consumed in order: No to the conflicts question skips b, and Yes to the
        // added-objects question deletes c.
        HeadlessPlatform.Answer(DialogResult.No);
        HeadlessPlatform.Answer(DialogResult.Yes);
        Ui.Button(doc, "Revert this commit").PerformClick();

        Assert.Equal(new[] { "Revert commit - conflicts", "Revert commit - added objects" }, HeadlessPlatform.MessageBoxes.Skip(1).Select(m => m.Caption));
        Assert.Equal((1, 4), (MaxX(doc, a), MaxX(doc, b)));
        Assert.Null(doc.Objects.FindId(c));
        var text = Ui.Text(doc);
        Assert.Contains("RhinoGitRevertCommit | deleted=1, reverted=1", text);
        Assert.Contains("Reverted 1 restore(s) + 1 delete(s) from commit", text);
        Assert.Contains("1 skipped.", text);

        // Add-then-delete in one command, then a new a is added and deleted; row 1 is the commit
        // that added it, and nothing of it is left to revert.
        Edit("Box", d => d.Objects.Delete(d.Objects.Add(Box(1)), quiet: true));
        Edit("Box", d => a = d.Objects.Add(Box(1, x: 30)));
        Edit("Delete", d => d.Objects.Delete(a, quiet: true));
        Ui.Button(doc, "Refresh").PerformClick();
        Ui.Grid(doc).SelectRow(1);
        Ui.Button(doc, "Revert this commit").PerformClick();
        Assert.Contains("Nothing to revert from this commit.", HeadlessPlatform.MessageBoxes.Last().Text);
    }

    [Fact]
    public void RevertCommitAbortsSkipsForcesAndDeletesAddedObjects()
    {
        var doc = OpenSaved();
        Run("RhinoGitInit");
        var (a, b, c) = ThreeCommits(doc);
        // Index 1 is Scale, since Move is the newest commit.
        var scale = Plugin.SqliteStore.GetRecentCommits(PathsOf(doc))[1].Id;
        var revert = Plugin.RevertService;

        var preview = revert.PreviewRevertCommit(doc, scale);
        // a can be reverted, b conflicts because of Move, and c was added by Scale.
        Assert.Equal((1, 1, 1), (preview.RevertableCount, preview.ConflictCount, preview.DeletableAddedCount));
        // The default policy aborts on the conflict and changes nothing.
        var aborted = revert.RevertCommit(doc, scale);
        Assert.Equal((Result.Cancel, 2, 4), (aborted.CommandResult, MaxX(doc, a), MaxX(doc, b)));

        // Skip reverts a only, and keeps c because deleteAddedObjects is not set.
        var skipped = revert.RevertCommit(doc, scale, RevertCommitConflictPolicy.SkipConflictedObjects);
        Assert.Equal((Result.Success, 1, 1), (skipped.CommandResult, skipped.RevertedCount, skipped.SkippedCount));
        Assert.Equal((1, 4), (MaxX(doc, a), MaxX(doc, b)));
        Assert.NotNull(doc.Objects.FindId(c));

        // Force also reverts b, and deleting added objects removes c; the new commit's message
        // counts both actions.
        var forced = revert.RevertCommit(doc, scale, RevertCommitConflictPolicy.Force, deleteAddedObjects: true);
        Assert.Equal((Result.Success, 2), (forced.CommandResult, forced.RevertedCount));
        Assert.Equal(4, MaxX(doc, b));
        Assert.Null(doc.Objects.FindId(c));
        Assert.Equal("deleted=1, reverted=1", Plugin.SqliteStore.GetRecentCommits(PathsOf(doc))[0].Message);
    }

    [Fact]
    public void AFailedApplyRollsBackTheObjectsAlreadyReverted()
    {
        var doc = OpenSaved();
        Run("RhinoGitInit");
        var (a, b, _) = ThreeCommits(doc);
        var scale = Plugin.SqliteStore.GetRecentCommits(PathsOf(doc))[1].Id;
        var commitsBefore = Plugin.SqliteStore.GetRecentCommits(PathsOf(doc)).Count;
        // Locked inside the event guard, so applying the revert to b fails after another object
        // has already been reverted.
        var locked = doc.Objects.FindId(b)!.Attributes.Duplicate();
        locked.Mode = ObjectMode.Locked;
        using (Plugin.EventGuard.Enter())
        {
            doc.Objects.ModifyAttributes(b, locked, quiet: true);
        }

        var result = Plugin.RevertService.RevertCommit(doc, scale, RevertCommitConflictPolicy.Force);

        Assert.Equal(Result.Failure, result.CommandResult);
        Assert.Contains("Rolled back 1 object(s).", result.Message);
        // The object already reverted is put back, and no commit is added.
        Assert.Equal((2, 4), (MaxX(doc, a), MaxX(doc, b)));
        Assert.Equal(commitsBefore, Plugin.SqliteStore.GetRecentCommits(PathsOf(doc)).Count);
    }

    [Fact]
    public void ACommitThatFailsAfterARevertPutsEveryObjectBack()
    {
        var doc = OpenSaved();
        Run("RhinoGitInit");
        var (a, b, c) = ThreeCommits(doc);
        var scale = Plugin.SqliteStore.GetRecentCommits(PathsOf(doc))[1].Id;
        Guid union = Guid.Empty;
        // The union replaces a and b in one command, so Scale's changes reach it through its own
        // id and through lineage.
        Edit("BooleanUnion", d =>
        {
            d.Objects.Delete(a, quiet: true);
            d.Objects.Delete(b, quiet: true);
            union = d.Objects.Add(Box(5));
        });
        // The trigger aborts every insert into commits, so persistence fails after the revert has
        // been applied.
        using (var connection = new SqliteConnection($"Data Source={PathsOf(doc).DatabasePath}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TRIGGER disk_full BEFORE INSERT ON commits BEGIN SELECT RAISE(ABORT, 'disk full'); END;";
            command.ExecuteNonQuery();
        }

        // Both changes of Scale land on the union: one through its own id, one through lineage.
        var result = Plugin.RevertService.RevertCommit(doc, scale, RevertCommitConflictPolicy.Force, deleteAddedObjects: true);

        Assert.Equal(Result.Failure, result.CommandResult);
        Assert.Contains("Commit persistence failed after applying revert: ", result.Message);
        Assert.Equal(5, MaxX(doc, union));
        // The union keeps its size-5 box and c is still present at 9..10.
        Assert.Equal(10, MaxX(doc, c));
    }

    [Fact]
    public void CommitDiffCountsLoadedGeometryAndHidesOnlyForItsObjects()
    {
        var doc = OpenSaved();
        Run("RhinoGitInit");
        var (a, _, c) = ThreeCommits(doc);
        var commits = Plugin.SqliteStore.GetRecentCommits(PathsOf(doc));
        var service = Plugin.CommitDiffService;
        var hidden = 0;
        service.PreviewAutoHidden += () => hidden++;

        // Scale shows 2 before and 3 after; Box added two objects, so 0 before and 2 after.
        service.Show(doc, commits[1].Id);
        Assert.Equal((true, 2, 3), (service.IsActive, service.LastBeforeCount, service.LastAfterCount));
        service.Show(doc, commits[2].Id);
        Assert.Equal((0, 2), (service.LastBeforeCount, service.LastAfterCount));

        // c is not in the Box commit, so the preview stays; a is, so it hides, clears the id and
        // fires the event once.
        service.NotifyLiveObjectModified(c);
        Assert.True(service.IsActive);
        service.NotifyLiveObjectModified(a);
        Assert.Equal((false, null, 1), (service.IsActive, service.ActiveCommitId, hidden));
    }

    /// <summary>Box adds a and b; Scale grows both and adds c; Move then moves b, so Scale conflicts on b.</summary>
    private (Guid A, Guid B, Guid C) ThreeCommits(RhinoDoc doc)
    {
        Guid a = Guid.Empty, b = Guid.Empty, c = Guid.Empty;
        // a spans 0..1 and b spans 3..4; Scale doubles both and adds c at 9..10.
        Edit("Box", d => { a = d.Objects.Add(Box(1)); b = d.Objects.Add(Box(1, x: 3)); });
        Edit("Scale", d =>
        {
            d.Objects.Replace(a, Box(2), quiet: true);
            d.Objects.Replace(b, Box(2, x: 3), quiet: true);
            c = d.Objects.Add(Box(1, x: 9));
        });
        Edit("Move", d => d.Objects.Replace(b, Box(2, x: 2), quiet: true));
        return (a, b, c);
    }

    /// <summary>
    /// The tight bounding box, so MaxX is the exact maximum extent of the box.
    /// </summary>
    private static double MaxX(RhinoDoc doc, Guid id) => doc.Objects.FindId(id)!.Geometry.GetBoundingBox(true).Max.X;
}
