/*
 * Drives a saved document through command-wrapped edits and checks what is persisted after each
 * one: commit rows, the head in both the database and the head file, blob files, and the identity
 * strings stamped onto the object. Init must run first, and each assertion re-reads the store
 * rather than trusting earlier results. The other tests show that edits before init leave no
 * repository folder, and that a box added during a command which closed its document is not
 * committed into the other file's repository.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoGit.Core;

namespace RhinoGit.Tests;

public sealed class RecordingTests : HostTest
{
    [Fact]
    public void EditsInsideCommandsBecomeCommitsWithIdentityStamps()
    {
        var doc = OpenSaved();
        var paths = PathsOf(doc);
        Run("RhinoGitInit");
        var store = Plugin.SqliteStore;
        // Captured by the lambda so later steps can find the object that the Box edit added.
        Guid id = Guid.Empty;

        Edit("Box", d => id = d.Objects.Add(Box(2)));

        // Single proves that one command yields exactly one commit, whose message counts the one
        // addition.
        var commit = store.GetRecentCommits(paths).Single();
        Assert.Equal(("Box", "added=1", 1), (commit.CommandName, commit.Message, commit.ChangeCount));
        Assert.Equal(commit.Id, store.TryGetHeadCommitId(paths));
        Assert.Equal(commit.Id, File.ReadAllText(paths.HeadPath).Trim());
        // The search is recursive, so exactly one snapshot blob must exist anywhere under the
        // objects directory.
        Assert.Single(Directory.GetFiles(paths.ObjectsDirectory, "*.rgobj", SearchOption.AllDirectories));
        var box = doc.Objects.FindId(id)!;
        // Version lookups are keyed by this persistent id string, not by the Rhino Guid.
        var pid = box.Attributes.GetUserString(RhinoGitUserStrings.PersistentId);
        var first = store.TryGetLatestObjectVersion(paths, pid)!;
        Assert.Equal(("added", commit.Id), (first.ChangeType, first.CommitId));
        Assert.Equal(commit.Id, box.Attributes.GetUserString(RhinoGitUserStrings.CreatedCommit));
        Assert.Equal(commit.Id, box.Attributes.GetUserString(RhinoGitUserStrings.LastCommit));
        Assert.Equal(first.Id, box.Attributes.GetUserString(RhinoGitUserStrings.VersionId));
        Assert.Equal("added", store.GetChangesForCommit(paths, commit.Id).Single().ChangeType);

        Edit("Move", d => d.Objects.Replace(id, Box(2, x: 5), quiet: true));
        var moved = store.TryGetLatestObjectVersion(paths, pid)!;
        // The replaced version must chain back to the added one through PreviousVersionId.
        Assert.Equal(("replaced", first.Id), (moved.ChangeType, moved.PreviousVersionId));

        Edit("Properties", d => d.Objects.ModifyAttributes(id, Renamed(d.Objects.FindId(id)!, "door"), quiet: true));
        Assert.Equal(("attributes_modified", "door"), (store.TryGetLatestObjectVersion(paths, pid)!.ChangeType, store.TryGetLatestObjectVersion(paths, pid)!.Name));

        var countBefore = store.GetRecentCommits(paths).Count;
        // Reapplying identical attributes must not add a commit, so no-op edits are filtered out.
        Edit("Properties", d => d.Objects.ModifyAttributes(id, d.Objects.FindId(id)!.Attributes, quiet: true));
        Assert.Equal(countBefore, store.GetRecentCommits(paths).Count);

        // Kept before the delete so that Undelete can bring back this same object.
        var live = doc.Objects.FindId(id)!;
        Edit("Delete", d => d.Objects.Delete(id, quiet: true));
        Assert.True(store.TryGetLatestObjectVersion(paths, pid)!.IsTombstone);

        // Undelete runs outside any command, so it is recorded as ImplicitChange; index 0 is the
        // newest commit.
        doc.Objects.Undelete(live);
        var implicitCommit = store.GetRecentCommits(paths)[0];
        Assert.Equal(("ImplicitChange", "undeleted=1"), (implicitCommit.CommandName, implicitCommit.Message));
        Assert.Equal("undeleted", store.TryGetLatestObjectVersion(paths, pid)!.ChangeType);
    }

    [Fact]
    public void NothingIsRecordedBeforeInit()
    {
        var doc = OpenSaved();

        Edit("Box", d => d.Objects.Add(Box(1)));

        Assert.False(Directory.Exists(PathsOf(doc).RepositoryDirectory));
    }

    [Fact]
    public void EditsOfAClosedDocumentAreNotCommittedIntoAnother()
    {
        // other.3dm gets a repository and is then closed, and the current document has none.
        var other = OpenSaved("other.3dm");
        Run("RhinoGitInit");
        other.Close();
        OpenSaved();

        // Open as on Windows: the document the command began in closes and the file is read into a new one.
        Edit("Open", d =>
        {
            d.Close();
            RhinoDoc.Open(other.Path).Objects.Add(Box(1));
        });

        // The box went into the freshly opened other.3dm, but the command began in a different
        // document, so nothing may land in other's history.
        Assert.Empty(Plugin.SqliteStore.GetRecentCommits(PathsOf(other)));
    }

    /// <summary>
    /// Duplicates the attributes so the live object is untouched until ModifyAttributes applies the
    /// copy.
    /// </summary>
    private static ObjectAttributes Renamed(RhinoObject obj, string name)
    {
        var attributes = obj.Attributes.Duplicate();
        attributes.Name = name;
        return attributes;
    }
}
