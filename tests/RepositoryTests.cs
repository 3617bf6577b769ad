/*
 * Tests the repository layer and its SQLite store. The first three tests go through commands and
 * the repository object, checking the layout, schema version and empty head after init, and that
 * repeating init changes nothing. The rest use a standalone store beside store.3dm and write
 * commits through the Write helper. They then check ordering and paging, the head fallback, object
 * history, lineage walks and blob upserts, and that a failing commit write leaves no trace.
 */
using Microsoft.Data.Sqlite;
using Rhino.Commands;
using RhinoGit.Models;
using RhinoGit.Storage;

namespace RhinoGit.Tests;

public sealed class RepositoryTests : HostTest
{
    /// <summary>
    /// A fixed UTC base, so that ordering in these tests depends only on the minute offsets added
    /// to it.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void InitCreatesTheRepositoryAndRunsAgainWithoutChange()
    {
        var doc = OpenSaved();
        var paths = PathsOf(doc);

        var output = Run("RhinoGitInit");

        Assert.Equal(Result.Success, LastResult);
        Assert.Contains("RhinoGit: repo=" + paths.RepositoryDirectory, output);
        Assert.Contains("RhinoGit: db=" + paths.DatabasePath, output);
        Assert.Contains("RhinoGit: schema_version=1", output);
        Assert.All(new[] { paths.ObjectsDirectory, paths.TemporaryDirectory, paths.LocksDirectory }, dir => Assert.True(Directory.Exists(dir)));
        // The head file exists right after init but is empty.
        Assert.Equal(string.Empty, File.ReadAllText(paths.HeadPath));

        // A second init succeeds with the same schema and leaves the head unset.
        Assert.Contains("RhinoGit: schema_version=1", Run("RhinoGitInit"));
        Assert.Equal(Result.Success, LastResult);
        Assert.Null(Plugin.SqliteStore.TryGetHeadCommitId(paths));
    }

    [Fact]
    public void StatusAfterInitShowsLayoutDatabaseSchemaAndEmptyHead()
    {
        OpenSaved();
        Run("RhinoGitInit");

        var output = Run("RhinoGitStatus");

        Assert.Contains("  layout:   found", output);
        Assert.Contains("  db:       found", output);
        Assert.Contains("  schema:   1", output);
        Assert.Contains("  HEAD:     <empty>", output);
        Assert.DoesNotContain("note:", output);
    }

    [Fact]
    public void RepositoryInitializeCreatesTheStoreAndUpdatesItsStatus()
    {
        var doc = OpenSaved();
        var resolver = Plugin.RepositoryResolver;
        // The status is taken before init, so the checks below show that Initialize refreshes it.
        var repository = new RhinoGitRepository(PathsOf(doc), resolver, Plugin.SqliteStore, resolver.GetStatus(doc));
        Assert.False(repository.Status.RepositoryExists);

        repository.Initialize();

        Assert.True(repository.Status.DatabaseExists && repository.Status.HeadExists);
        Assert.Equal(1, repository.Status.SchemaVersion);
        Assert.Null(repository.Status.Message);
        // A fresh status from the resolver also sees schema 1, so the change is on disk and not
        // only in the repository object.
        Assert.Equal(1, resolver.GetStatus(doc).SchemaVersion);
    }

    [Fact]
    public void CommitsReadBackNewestFirstWithClampedPaging()
    {
        var (store, paths) = NewStore();
        // Written as c1, c2, c3 but timed c1 < c3 < c2, so newest-first by time gives c2, c3, c1
        // and not insertion order.
        Write(store, paths, "c1", T0);
        Write(store, paths, "c2", T0.AddMinutes(2));
        Write(store, paths, "c3", T0.AddMinutes(1));

        Assert.Equal(new[] { "c2", "c3", "c1" }, store.GetRecentCommits(paths).Select(c => c.Id));
        // A limit of 0 is clamped up to 1, which returns only the newest commit.
        Assert.Equal(new[] { "c2" }, store.GetRecentCommits(paths, limit: 0).Select(c => c.Id));
        Assert.Equal(new[] { "c3" }, store.GetRecentCommits(paths, limit: 1, offset: 1).Select(c => c.Id));
        // A negative offset is clamped to 0.
        Assert.Equal("c2", store.GetRecentCommits(paths, limit: 1, offset: -5).Single().Id);
        var read = store.GetRecentCommits(paths).Last();
        // Record equality proves every field round-trips, including the nulls, the time and the
        // document path.
        Assert.Equal(new CommitRecord("c1", null, T0, "Box", "added=1", null, "/doc.3dm", 1), read);
        Assert.Equal("c1", store.GetChangesForCommit(paths, "c1").Single().CommitId);
    }

    [Fact]
    public void HeadComesFromTheDatabaseElseFromTheHeadFile()
    {
        var (store, paths) = NewStore();
        // With no commit in the database, the head comes from the file, with the trailing newline
        // trimmed.
        File.WriteAllText(paths.HeadPath, "from-file\n");
        Assert.Equal("from-file", store.TryGetHeadCommitId(paths));

        Write(store, paths, "c1", T0);

        // Once a commit exists, the database value is returned instead of the file text.
        Assert.Equal("c1", store.TryGetHeadCommitId(paths));
    }

    [Fact]
    public void HistoryAndLatestVersionFollowCommitTime()
    {
        var (store, paths) = NewStore();
        // obj_a gets an added version and then a tombstone; obj_b's later version must not enter
        // obj_a's history.
        Write(store, paths, "c1", T0, Version("v1", "obj_a", "c1"));
        Write(store, paths, "c2", T0.AddMinutes(1), Version("v2", "obj_a", "c2", previous: "v1", tombstone: true));
        Write(store, paths, "c3", T0.AddMinutes(2), Version("v3", "obj_b", "c3"));

        Assert.Equal(new[] { "v2", "v1" }, store.GetObjectHistory(paths, "obj_a").Select(e => e.VersionId));
        // The limit is clamped to 1 here as well, leaving only the newest entry, the tombstone.
        Assert.True(store.GetObjectHistory(paths, "obj_a", limit: 0).Single().IsTombstone);
        var latest = store.TryGetLatestObjectVersion(paths, "obj_a")!;
        Assert.Equal(("v2", "v1", true), (latest.Id, latest.PreviousVersionId, latest.IsTombstone));
        Assert.Equal("obj_b", store.TryGetObjectVersion(paths, "v3")!.PersistentId);
        // An unknown persistent id gives null rather than throwing.
        Assert.Null(store.TryGetLatestObjectVersion(paths, "obj_none"));
    }

    [Fact]
    public void LineageEdgesAndDescendantsWalkBreadthFirstThroughCycles()
    {
        var (store, paths) = NewStore();
        // Edges are child, parent: a→b, b→c, a→d and c→a, which closes a cycle, plus a repeated
        // b-from-a edge that must not show twice.
        Write(store, paths, "c1", T0, edges: new[]
        {
            Edge("b", "a", LineageRelationship.Copy, "c1"),
            Edge("c", "b", LineageRelationship.BooleanPrimary, "c1"),
            Edge("d", "a", LineageRelationship.Copy, "c1"),
            Edge("a", "c", LineageRelationship.Split, "c1"),
            Edge("b", "a", LineageRelationship.Copy, "c1"),
        });

        Assert.Equal(new[] { "b", "d" }, store.GetLineageForParent(paths, "a").Select(e => e.ChildPersistentId));
        Assert.Equal(LineageRelationship.BooleanPrimary, store.GetLineageForChild(paths, "c").Single().Relationship);
        // Breadth-first from a: hop 1 gives b and d, hop 2 gives c through b; c's child a is the
        // start and is not revisited.
        Assert.Equal(new[] { "b", "d", "c" }, store.ResolveDescendantPersistentIds(paths, "a"));
        Assert.Equal(new[] { "b", "d" }, store.ResolveDescendantPersistentIds(paths, "a", maxHops: 1));
        // maxHops 0 allows no step at all, so the result is empty.
        Assert.Empty(store.ResolveDescendantPersistentIds(paths, "a", maxHops: 0));
    }

    [Fact]
    public void BlobUpsertKeepsTheFirstCreationTime()
    {
        var (store, paths) = NewStore();
        // A 64-character hash string, written twice with the same key.
        var hash = new string('a', 64);

        store.UpsertBlob(paths, hash, "objects/one", 10, T0, "none", 1);
        // The same hash again: path, size and serializer version are replaced, but created_utc
        // must stay at the first time.
        store.UpsertBlob(paths, hash, "objects/two", 20, T0.AddDays(1), "none", 2);

        // Raw SQL reads columns that the store interface does not return.
        using var connection = new SqliteConnection("Data Source=" + paths.DatabasePath);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT path, size_bytes, created_utc, serializer_version FROM blobs";
        using var reader = command.ExecuteReader();
        Assert.True(reader.Read());
        Assert.Equal(("objects/two", 20L, 2L), (reader.GetString(0), reader.GetInt64(1), reader.GetInt64(3)));
        // Only the prefix is compared, so the check does not depend on how the stored timestamp
        // text ends.
        Assert.StartsWith("2026-01-01T10:00:00", reader.GetString(2));
        // A second row would mean the upsert inserted rather than updated.
        Assert.False(reader.Read());
    }

    [Fact]
    public void AFailedCommitWriteLeavesNoRowsAndNoHeadMove()
    {
        var (store, paths) = NewStore();
        Write(store, paths, "c1", T0);

        // The version refers to a commit id that was never written, so the write throws; head,
        // commits and versions must show none of c2.
        Assert.ThrowsAny<SqliteException>(() => Write(store, paths, "c2", T0.AddMinutes(1), Version("v9", "obj_a", "no-such-commit")));

        Assert.Equal("c1", store.TryGetHeadCommitId(paths));
        Assert.Equal(new[] { "c1" }, store.GetRecentCommits(paths).Select(c => c.Id));
        Assert.Null(store.TryGetObjectVersion(paths, "v9"));
    }

    /// <summary>
    /// Creates the layout, then initializes the shared store on it, for a store.3dm path in the
    /// test folder.
    /// </summary>
    private (ISqliteStore Store, RhinoGitPaths Paths) NewStore()
    {
        var paths = RhinoGitPaths.ForDocument(Path.Combine(Folder, "store.3dm"));
        paths.EnsureLayout();
        Plugin.SqliteStore.Initialize(paths);
        return (Plugin.SqliteStore, paths);
    }

    /// <summary>
    /// Every commit uses command Box, message added=1 and one change row with id "chg_" plus the
    /// commit id; with no version, the change points at obj_x.
    /// </summary>
    private static void Write(ISqliteStore store, RhinoGitPaths paths, string id, DateTime time, ObjectVersionRecord? version = null, IReadOnlyList<LineageEdge>? edges = null)
    {
        var commit = new CommitRecord(id, null, time, "Box", "added=1", null, "/doc.3dm", 1);
        var versions = version is null ? Array.Empty<ObjectVersionRecord>() : new[] { version };
        var changes = new[] { new ChangeRecord("chg_" + id, id, version?.PersistentId ?? "obj_x", null, "added", null, version?.Id, null) };
        store.WriteCommit(paths, commit, versions, changes, edges ?? Array.Empty<LineageEdge>());
    }

    /// <summary>
    /// Tombstones get no blob hash and change type deleted; other versions get a fixed 64-character
    /// hash and added.
    /// </summary>
    private static ObjectVersionRecord Version(string id, string pid, string commitId, string? previous = null, bool tombstone = false)
        => new(id, pid, null, commitId, tombstone ? null : new string('b', 64), null, null, tombstone ? "deleted" : "added", previous, null, null, "Brep", null, null, tombstone);

    /// <summary>
    /// All edges share command Cmd and time T0, so only child, parent, relationship and commit
    /// vary.
    /// </summary>
    private static LineageEdge Edge(string child, string parent, LineageRelationship relationship, string commitId)
        => new(child, parent, relationship, "Cmd", commitId, T0);
}
