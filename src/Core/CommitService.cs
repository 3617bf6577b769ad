/*
 * Turns a batch of normalized pending changes for a Rhino document into one stored commit, or
 * returns null when nothing qualifies. TryCommit resolves the repository paths, fixes a new commit
 * id, and takes the current head as the parent. It then turns each change into either a tombstone
 * version or a snapshot-based version, dropping changes it cannot or need not record. Surviving
 * snapshots are stored as blobs deduplicated by hash. Versions, change rows and filtered lineage
 * go to SQLite in one WriteCommit call. Finally the head is mirrored to a file and the live
 * objects are stamped with commit user strings.
 */
using RhinoGit.Models;
using RhinoGit.Storage;

namespace RhinoGit.Core;

public sealed class CommitService : ICommitService
{
    private readonly IClock _clock;
    private readonly IIdGenerator _idGenerator;
    private readonly IRepositoryResolver _repositoryResolver;
    private readonly ISnapshotService _snapshotService;
    private readonly IBlobStore _blobStore;
    private readonly ISqliteStore _sqliteStore;
    private readonly IEventGuard _eventGuard;

    public CommitService(
        IClock clock,
        IIdGenerator idGenerator,
        IRepositoryResolver repositoryResolver,
        ISnapshotService snapshotService,
        IBlobStore blobStore,
        ISqliteStore sqliteStore,
        IEventGuard eventGuard)
    {
        _clock = clock;
        _idGenerator = idGenerator;
        _repositoryResolver = repositoryResolver;
        _snapshotService = snapshotService;
        _blobStore = blobStore;
        _sqliteStore = sqliteStore;
        _eventGuard = eventGuard;
    }

    /// <summary>
    /// Returns null without writing anything when the list is empty, the repository cannot be
    /// resolved, its directory or database file is absent, or every change is filtered out; the
    /// repository must already exist, since nothing here creates it.
    /// </summary>
    public CommitRecord? TryCommit(Rhino.RhinoDoc doc, CommandSession session, IReadOnlyList<PendingChange> normalizedChanges)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(normalizedChanges);

        if (normalizedChanges.Count == 0)
        {
            return null;
        }

        if (!_repositoryResolver.TryResolve(doc, out var paths, out _))
        {
            return null;
        }

        if (!Directory.Exists(paths.RepositoryDirectory) || !File.Exists(paths.DatabasePath))
        {
            return null;
        }

        // The commit id is fixed before the loop so every version and change record built below
        // can point at it before the commit row exists.
        var commitId = _idGenerator.NewId("commit");
        // The head is read before any write, so it becomes this commit's parent.
        var parentCommitId = _sqliteStore.TryGetHeadCommitId(paths);

        var finalizedChanges = new List<FinalizedChange>();
        // Keyed by object hash, so two changes producing identical snapshots lead to a single
        // EnsureStored call.
        var snapshotsByHash = new Dictionary<string, ObjectSnapshot>(StringComparer.Ordinal);

        foreach (var change in normalizedChanges)
        {
            // Changes without a PersistentId cannot be linked to a version history and are dropped
            // silently.
            if (string.IsNullOrWhiteSpace(change.PersistentId))
            {
                continue;
            }

            var previousVersion = _sqliteStore.TryGetLatestObjectVersion(paths, change.PersistentId);
            if (string.Equals(change.ChangeType, "deleted", StringComparison.Ordinal))
            {
                // Deleting an object whose latest version is already a tombstone adds nothing, so
                // repeated deletes never stack tombstones; a delete with no previous version still
                // gets one, with null metadata.
                if (previousVersion?.IsTombstone == true)
                {
                    continue;
                }

                // Tombstones carry no object, geometry or attribute hash; bounding box, type,
                // layer and name are copied from the previous version so the deleted object stays
                // describable.
                var tombstoneVersion = new ObjectVersionRecord(
                    _idGenerator.NewId("ver"),
                    change.PersistentId,
                    (change.BeforeRhinoObjectId ?? change.RhinoObjectId).ToString("D"),
                    commitId,
                    null,
                    null,
                    null,
                    "deleted",
                    previousVersion?.Id,
                    previousVersion?.BoundingBoxMin,
                    previousVersion?.BoundingBoxMax,
                    previousVersion?.ObjectType,
                    previousVersion?.LayerName,
                    previousVersion?.Name,
                    IsTombstone: true);

                var tombstoneChange = new ChangeRecord(
                    _idGenerator.NewId("chg"),
                    commitId,
                    change.PersistentId,
                    tombstoneVersion.RhinoGuid,
                    "deleted",
                    previousVersion?.Id,
                    tombstoneVersion.Id,
                    change.Summary);

                // Snapshot is null for tombstones; UpdateLiveObjectMetadata skips them by checking
                // IsTombstone.
                finalizedChanges.Add(new FinalizedChange(change, previousVersion, null, tombstoneVersion, tombstoneChange));
                continue;
            }

            // The after-id is preferred because the object may have been replaced under a new
            // Rhino id by the command.
            var liveId = change.AfterRhinoObjectId ?? change.RhinoObjectId;
            var liveObject = doc.Objects.FindId(liveId);
            if (liveObject is null)
            {
                continue;
            }

            var snapshot = _snapshotService.CreateSnapshot(doc, liveObject);
            if (IsNoOp(previousVersion, snapshot, change.ChangeType))
            {
                continue;
            }

            // Only snapshots that passed the no-op check are stored; a later snapshot with the
            // same hash replaces the entry but names the same blob.
            snapshotsByHash[snapshot.ObjectHash] = snapshot;

            var objectVersion = new ObjectVersionRecord(
                _idGenerator.NewId("ver"),
                change.PersistentId,
                liveObject.Id.ToString("D"),
                commitId,
                snapshot.ObjectHash,
                snapshot.GeometryHash,
                snapshot.AttributesHash,
                change.ChangeType,
                previousVersion?.Id,
                snapshot.BoundingBoxMin,
                snapshot.BoundingBoxMax,
                snapshot.ObjectType,
                snapshot.LayerName,
                snapshot.Name,
                IsTombstone: false);

            var changeRecord = new ChangeRecord(
                _idGenerator.NewId("chg"),
                commitId,
                change.PersistentId,
                liveObject.Id.ToString("D"),
                change.ChangeType,
                previousVersion?.Id,
                objectVersion.Id,
                change.Summary);

            finalizedChanges.Add(new FinalizedChange(change, previousVersion, snapshot, objectVersion, changeRecord));
        }

        // When nothing survives, no blobs, commit row or head update are written.
        if (finalizedChanges.Count == 0)
        {
            return null;
        }

        // Blobs are stored before the SQLite write, so every hash recorded in a version row has
        // already gone through EnsureStored.
        foreach (var snapshot in snapshotsByHash.Values)
        {
            _blobStore.EnsureStored(paths, snapshot);
        }

        var commit = new CommitRecord(
            commitId,
            parentCommitId,
            session.EndedUtc ?? _clock.UtcNow,
            session.CommandName,
            BuildCommitMessage(finalizedChanges),
            Author: null,
            DocumentPath: doc.Path,
            ChangeCount: finalizedChanges.Count);

        // Lineage is restricted to children that have a version in this commit.
        var lineageRecords = MaterializeLineageEdges(session.PendingLineage, finalizedChanges, commit);

        _sqliteStore.WriteCommit(
            paths,
            commit,
            finalizedChanges.Select(change => change.ObjectVersion).ToList(),
            finalizedChanges.Select(change => change.ChangeRecord).ToList(),
            lineageRecords);

        // The head file is mirrored only after the database write returns.
        MirrorHead(paths, commit.Id);
        // Attributes are stamped last, after the commit is durable.
        UpdateLiveObjectMetadata(doc, finalizedChanges, commit.Id);

        return commit;
    }

    /// <summary>
    /// Resolves pending in-memory lineage (PersistentId + command label) into durable edges.
    /// Only edges whose child participates in this commit's finalized changes are stored.
    /// </summary>
    private static IReadOnlyList<LineageEdge> MaterializeLineageEdges(
        IReadOnlyList<PendingLineageEdge> pending,
        IReadOnlyList<FinalizedChange> finalizedChanges,
        CommitRecord commit)
    {
        if (pending.Count == 0)
        {
            return Array.Empty<LineageEdge>();
        }

        // Tombstone versions count too, so a deleted object can still be the child of an edge.
        var changedPersistentIds = new HashSet<string>(
            finalizedChanges.Select(c => c.ObjectVersion.PersistentId).Where(pid => !string.IsNullOrWhiteSpace(pid)),
            StringComparer.Ordinal);

        // Repeated (child, parent) pairs keep only the first pending edge; for example, a Copy
        // edge and a later BooleanSecondary edge from A to B store only the Copy edge.
        var seen = new HashSet<(string Child, string Parent)>();
        var edges = new List<LineageEdge>(pending.Count);

        foreach (var edge in pending)
        {
            // Blank ids and self-edges are dropped before any other check.
            if (string.IsNullOrWhiteSpace(edge.ChildPersistentId) ||
                string.IsNullOrWhiteSpace(edge.ParentPersistentId) ||
                string.Equals(edge.ChildPersistentId, edge.ParentPersistentId, StringComparison.Ordinal))
            {
                continue;
            }

            if (!changedPersistentIds.Contains(edge.ChildPersistentId))
            {
                continue;
            }

            if (!seen.Add((edge.ChildPersistentId, edge.ParentPersistentId)))
            {
                continue;
            }

            // Each stored edge takes the commit's id and timestamp, not times from the pending
            // edge.
            edges.Add(new LineageEdge(
                edge.ChildPersistentId,
                edge.ParentPersistentId,
                edge.Relationship,
                edge.CommandName,
                commit.Id,
                commit.TimestampUtc));
        }

        return edges;
    }

    private void UpdateLiveObjectMetadata(Rhino.RhinoDoc doc, IReadOnlyList<FinalizedChange> finalizedChanges, string commitId)
    {
        // The guard scope spans the whole loop and is disposed when the method returns, so every
        // ModifyAttributes call below runs inside it.
        using var _ = _eventGuard.Enter();

        foreach (var change in finalizedChanges)
        {
            if (change.ObjectVersion.IsTombstone)
            {
                continue;
            }

            // Uses the same after-id-then-id lookup as TryCommit; objects gone from the document
            // by now are skipped.
            var liveObject = doc.Objects.FindId(change.SourceChange.AfterRhinoObjectId ?? change.SourceChange.RhinoObjectId);
            if (liveObject is null)
            {
                continue;
            }

            // Attributes are changed on a duplicate and written back through ModifyAttributes with
            // quiet set to true.
            var updatedAttributes = liveObject.Attributes.Duplicate();
            // CreatedCommit is set only when there was no previous version; an object coming back
            // after a tombstone keeps its earlier value.
            if (change.PreviousVersion is null)
            {
                updatedAttributes.SetUserString("RhinoGit.CreatedCommit", commitId);
            }

            updatedAttributes.SetUserString("RhinoGit.LastCommit", commitId);
            updatedAttributes.SetUserString("RhinoGit.VersionId", change.ObjectVersion.Id);
            doc.Objects.ModifyAttributes(liveObject.Id, updatedAttributes, quiet: true);
        }
    }

    /// <summary>
    /// True only when a non-tombstone previous version exists, the change is not "added", and all
    /// three hashes match ordinally. A "modified" change with unchanged hashes is skipped, while an
    /// "added" change with the same hashes is still recorded.
    /// </summary>
    private static bool IsNoOp(ObjectVersionRecord? previousVersion, ObjectSnapshot snapshot, string changeType)
    {
        return previousVersion is not null &&
               !previousVersion.IsTombstone &&
               !string.Equals(changeType, "added", StringComparison.Ordinal) &&
               string.Equals(previousVersion.ObjectHash, snapshot.ObjectHash, StringComparison.Ordinal) &&
               string.Equals(previousVersion.GeometryHash, snapshot.GeometryHash, StringComparison.Ordinal) &&
               string.Equals(previousVersion.AttributesHash, snapshot.AttributesHash, StringComparison.Ordinal);
    }

    /// <summary>
    /// Counts change types sorted ordinally; two modified, one added and one deleted give "added=1,
    /// deleted=1, modified=2".
    /// </summary>
    private static string BuildCommitMessage(IEnumerable<FinalizedChange> finalizedChanges)
    {
        var parts = finalizedChanges
            .GroupBy(change => change.ChangeRecord.ChangeType, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => $"{group.Key}={group.Count()}")
            .ToList();

        return string.Join(", ", parts);
    }

    private static void MirrorHead(RhinoGitPaths paths, string commitId)
    {
        try
        {
            // The parent directory of HeadPath is created first so the write can succeed on a
            // fresh layout.
            Directory.CreateDirectory(Path.GetDirectoryName(paths.HeadPath)!);
            File.WriteAllText(paths.HeadPath, commitId + Environment.NewLine);
        }
        catch
        {
            // SQLite remains authoritative, so mirror failure must not fail the commit path.
        }
    }

    /// <summary>
    /// Pairs each source change with the version it follows, its snapshot (null for tombstones) and
    /// the records to write, so later steps can find the live object again.
    /// </summary>
    private sealed record FinalizedChange(
        PendingChange SourceChange,
        ObjectVersionRecord? PreviousVersion,
        ObjectSnapshot? Snapshot,
        ObjectVersionRecord ObjectVersion,
        ChangeRecord ChangeRecord);
}
