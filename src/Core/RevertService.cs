/*
 * Restores Rhino objects to earlier snapshot versions stored in the RhinoGit repository, either
 * one object to a chosen history entry or every object changed by a given commit. Each path
 * resolves the repository paths for the document and checks that the SQLite database file exists.
 * It then reads version records and snapshot blobs, rebuilds geometry and attributes through the
 * snapshot service, writes them into the live object, and records the result as a new commit
 * through the commit service. Document edits are wrapped in a Rhino undo record and the event
 * guard. Any failure after the live object has changed writes the captured original geometry and
 * attributes back. When an object's own id is gone from the document, the lineage graph can
 * redirect a snapshot to a single live descendant.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoGit.Models;
using RhinoGit.Storage;

namespace RhinoGit.Core;

/// <summary>
/// Holds no mutable state between calls; each public method resolves the repository afresh from the
/// document it is given.
/// </summary>
public sealed class RevertService : IRevertService
{
    /// <summary>
    /// Clock readings stamp the command sessions and pending changes that each revert commits.
    /// </summary>
    private readonly IClock _clock;
    private readonly IRepositoryResolver _repositoryResolver;
    private readonly IObjectIdentityService _objectIdentityService;
    private readonly ISnapshotService _snapshotService;
    private readonly IBlobStore _blobStore;
    /// <summary>
    /// Supplies version records, per-object history, the change list of a commit and lineage
    /// descendants.
    /// </summary>
    private readonly ISqliteStore _sqliteStore;
    private readonly ICommitService _commitService;
    /// <summary>
    /// Entered around every document edit this class makes: applies, rollbacks, deletes and
    /// undeletes.
    /// </summary>
    private readonly IEventGuard _eventGuard;

    /// <summary>
    /// Stores each collaborator as given; the constructor does no other work.
    /// </summary>
    public RevertService(
        IClock clock,
        IRepositoryResolver repositoryResolver,
        IObjectIdentityService objectIdentityService,
        ISnapshotService snapshotService,
        IBlobStore blobStore,
        ISqliteStore sqliteStore,
        ICommitService commitService,
        IEventGuard eventGuard)
    {
        _clock = clock;
        _repositoryResolver = repositoryResolver;
        _objectIdentityService = objectIdentityService;
        _snapshotService = snapshotService;
        _blobStore = blobStore;
        _sqliteStore = sqliteStore;
        _commitService = commitService;
        _eventGuard = eventGuard;
    }

    /// <summary>
    /// Lists history entries of one persistent id that could be restored, leaving out tombstones,
    /// entries without a blob hash and entries identical to the latest stored version. Returns
    /// false with a message when the repository cannot be resolved or its database file is missing.
    /// On success the list may be empty.
    /// </summary>
    public bool TryGetRestorableVersions(
        RhinoDoc doc,
        string persistentId,
        int limit,
        out IReadOnlyList<ObjectHistoryEntry> versions,
        out string? errorMessage)
    {
        versions = Array.Empty<ObjectHistoryEntry>();
        errorMessage = null;

        // On failure the resolver's own message reaches the caller through the out parameter.
        if (!_repositoryResolver.TryResolve(doc, out var paths, out errorMessage))
        {
            return false;
        }

        if (!File.Exists(paths.DatabasePath))
        {
            errorMessage = "repository database not found. Run RhinoGitInit first.";
            return false;
        }

        var latestVersion = _sqliteStore.TryGetLatestObjectVersion(paths, persistentId);
        // History is over-fetched because the filter below drops entries: four times the requested
        // limit, clamped to 20..200. For example, limit 5 asks for 20 rows, limit 30 for 120,
        // limit 100 for 200, and limit 0 or below for 20.
        var historyLimit = Math.Max(20, Math.Min(Math.Max(limit, 1) * 4, 200));
        var history = _sqliteStore.GetObjectHistory(paths, persistentId, historyLimit);
        // Keeps at most min(limit, 50) entries but never fewer than one slot, so limit 0 still
        // allows one entry; order is whatever GetObjectHistory returns.
        versions = history
            .Where(entry => IsRestorableTarget(entry, latestVersion))
            .Take(Math.Max(1, Math.Min(limit, 50)))
            .ToList();
        return true;
    }

    /// <summary>
    /// Reports how far the chosen version lies behind the latest stored one without touching the
    /// document. The unresolved-repository, no-history and already-latest cases all give a
    /// non-divergent preview with count 0; only the already-latest case carries the latest id.
    /// </summary>
    public RevertObjectPreview PreviewRevertObject(
        RhinoDoc doc,
        RhinoObject rhinoObject,
        ObjectHistoryEntry targetVersion)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(rhinoObject);
        ArgumentNullException.ThrowIfNull(targetVersion);

        if (!_repositoryResolver.TryResolve(doc, out var paths, out _) || !File.Exists(paths.DatabasePath))
        {
            // The resolver's message is discarded here; the caller only sees an empty preview.
            return new RevertObjectPreview(false, 0, null, null);
        }

        var latestVersion = _sqliteStore.TryGetLatestObjectVersion(paths, targetVersion.PersistentId);
        if (latestVersion is null)
        {
            return new RevertObjectPreview(false, 0, null, null);
        }

        if (string.Equals(latestVersion.Id, targetVersion.VersionId, StringComparison.Ordinal))
        {
            return new RevertObjectPreview(false, 0, latestVersion.Id, null);
        }

        // Counts entries listed ahead of the target in up to 200 history rows. With history v5,
        // v4, v3 and target v3 the count is 2, so the preview is divergent; with target v4 it is 1
        // and not divergent.
        var history = _sqliteStore.GetObjectHistory(paths, targetVersion.PersistentId, 200);
        var newerCount = 0;
        var foundTarget = false;
        foreach (var entry in history)
        {
            if (string.Equals(entry.VersionId, targetVersion.VersionId, StringComparison.Ordinal))
            {
                foundTarget = true;
                break;
            }
            newerCount++;
        }

        // If the target is not among the fetched rows, the count stays at the number of rows seen,
        // raised to 1 for an empty history.
        if (!foundTarget)
        {
            newerCount = Math.Max(newerCount, 1);
        }

        var isDivergent = newerCount > 1;
        var message = isDivergent
            ? $"object has {newerCount} newer version(s) than the selected one. Restoring will overwrite those edits."
            : null;

        return new RevertObjectPreview(isDivergent, newerCount, latestVersion.Id, message);
    }

    /// <summary>
    /// Restores one live object to a chosen version and commits that as a "reverted" change. All
    /// checks run before any document edit and return Result.Nothing or Result.Failure with a
    /// message. After the edit, apply or commit failures roll the object back to the geometry and
    /// attributes captured beforehand.
    /// </summary>
    public RevertObjectResult RevertObject(
        RhinoDoc doc,
        RhinoObject rhinoObject,
        ObjectHistoryEntry targetVersion)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(rhinoObject);
        ArgumentNullException.ThrowIfNull(targetVersion);

        // The persistent id comes from the live object, not from the chosen version; the two
        // differ only when reverting through lineage.
        var persistentId = _objectIdentityService.GetPersistentId(rhinoObject);
        if (string.IsNullOrWhiteSpace(persistentId))
        {
            return Fail(Result.Nothing, "selected object has no RhinoGit.PersistentId yet.");
        }

        // Tombstones and entries without an object hash have no blob to read, so they are rejected
        // before the repository is even resolved.
        if (targetVersion.IsTombstone || string.IsNullOrWhiteSpace(targetVersion.ObjectHash))
        {
            return Fail(
                Result.Nothing,
                $"version {ShortId(targetVersion.VersionId)} does not have a restorable snapshot blob.");
        }

        // A resolver failure without a message falls back to a generic one.
        if (!_repositoryResolver.TryResolve(doc, out var paths, out var error))
        {
            return Fail(Result.Nothing, error ?? "repository could not be resolved.");
        }

        if (!File.Exists(paths.DatabasePath))
        {
            return Fail(Result.Nothing, "repository database not found. Run RhinoGitInit first.");
        }

        string? lineageNote = null;
        // A version from another persistent id is accepted only when lineage is enabled and the
        // live id is among that id's descendants. In that case the lineage note is set, and it
        // later changes the commit summary, the result message and the warnings.
        if (!string.Equals(targetVersion.PersistentId, persistentId, StringComparison.Ordinal))
        {
            // The lineage setting is read from the plugin singleton at call time.
            if (!RhinoGitPlugin.Instance.LineageGraphEnabled)
            {
                return Fail(Result.Failure,
                    "selected version does not belong to the selected live object (lineage graph disabled).");
            }

            IReadOnlyList<string> descendants;
            try
            {
                descendants = _sqliteStore.ResolveDescendantPersistentIds(paths, targetVersion.PersistentId, 16);
            }
            catch (Exception ex)
            {
                return Fail(Result.Failure, $"failed to resolve the lineage of {ShortId(targetVersion.PersistentId)}: {ex.Message}");
            }

            // The membership test is ordinal, so ids must match exactly, case included.
            if (!descendants.Contains(persistentId, StringComparer.Ordinal))
            {
                return Fail(Result.Failure,
                    $"selected version belongs to {ShortId(targetVersion.PersistentId)} which is not an ancestor of the selected live object {ShortId(persistentId)}.");
            }

            lineageNote = $"applying snapshot of ancestor {ShortId(targetVersion.PersistentId)} to live descendant {ShortId(persistentId)} via lineage.";
        }

        // For a direct revert, missing history means there is nothing to revert from. Under
        // lineage the live id may have no history yet, so null is allowed.
        var latestVersion = _sqliteStore.TryGetLatestObjectVersion(paths, persistentId);
        if (latestVersion is null && lineageNote is null)
        {
            return Fail(Result.Nothing, $"no persisted history found for {persistentId}.");
        }

        // Skipped under lineage and when the latest version is a tombstone. Otherwise a target
        // equal to the latest version, by id or by all three hashes, is refused as a no-op.
        if (lineageNote is null && latestVersion is not null && !latestVersion.IsTombstone && !IsRestorableTarget(targetVersion, latestVersion))
        {
            return Fail(Result.Nothing, "selected version already matches the current persisted state.");
        }

        // Looks the object up again by its Rhino Id so the edit works on the document's current
        // instance; an object that is no longer present is reported as unavailable.
        var lookupObject = doc.Objects.FindId(rhinoObject.Id);
        if (lookupObject is null)
        {
            return Fail(Result.Failure, "selected object is no longer available.");
        }

        // These duplicates, taken before any edit, are the rollback state used by every failure
        // path below.
        var originalGeometry = lookupObject.Geometry?.Duplicate();
        if (originalGeometry is null)
        {
            return Fail(Result.Failure, $"selected object {lookupObject.Id} has no geometry to revert.");
        }

        var originalAttributes = lookupObject.Attributes.Duplicate();
        // Everything up to the finally block runs inside one undo record. The finally ends it on
        // every return, including the early returns for blob or deserialize errors that happen
        // before any edit.
        var undoRecordSerialNumber = doc.BeginUndoRecord($"RhinoGit revert {ShortId(targetVersion.VersionId)}");

        try
        {
            byte[] payload;
            try
            {
                // ObjectHash was checked non-blank at the top, which is what the null-forgiving
                // operator relies on.
                payload = _blobStore.ReadPayload(paths, targetVersion.ObjectHash!);
            }
            catch (Exception ex)
            {
                return Fail(Result.Failure, $"failed to load blob {ShortId(targetVersion.ObjectHash!)}: {ex.Message}");
            }

            SnapshotRestoreResult restoreResult;
            try
            {
                // The duplicated original attributes are handed to the snapshot service along with
                // the blob bytes; its result supplies the geometry, attributes and warnings
                // applied below.
                restoreResult = _snapshotService.RestoreSnapshot(doc, payload, originalAttributes);
            }
            catch (Exception ex)
            {
                return Fail(Result.Failure, $"failed to deserialize version {ShortId(targetVersion.VersionId)}: {ex.Message}");
            }

            // Stamps the live object's persistent id onto the restored attributes so the object
            // keeps its identity, even when the snapshot came from an ancestor with a different
            // id.
            restoreResult.Attributes.SetUserString("RhinoGit.PersistentId", persistentId);

            if (!TryApplySnapshot(doc, lookupObject.Id, restoreResult.Geometry, restoreResult.Attributes, out var applyError))
            {
                // A failed apply may have replaced the geometry but not the attributes, so the
                // originals are written back; if that also fails, its message is appended to the
                // error.
                var rollbackNote = TryRollback(doc, lookupObject.Id, originalGeometry, originalAttributes, out var rollbackError)
                    ? string.Empty
                    : " Rollback also failed: " + rollbackError;
                return Fail(Result.Failure, (applyError ?? "failed to apply the selected snapshot.") + rollbackNote, null, restoreResult.Warnings);
            }

            // The session is created and ended at once, with two clock reads, so it spans only
            // this revert; it and the single pending change are what TryCommit receives.
            var timestampUtc = _clock.UtcNow;
            var session = new CommandSession("RhinoGitRevertObject", timestampUtc, doc.RuntimeSerialNumber, false);
            session.End(_clock.UtcNow);

            // The same live Id fills all three id slots because the revert edits the object in
            // place.
            var pendingChange = new PendingChange(
                "reverted",
                lookupObject.Id,
                persistentId,
                timestampUtc,
                lookupObject.Id,
                lookupObject.Id,
                lineageNote is null
                    ? BuildRevertSummary(targetVersion)
                    : $"RhinoGit revert via lineage to {ShortId(targetVersion.VersionId)} (ancestor {ShortId(targetVersion.PersistentId)} -> live {ShortId(persistentId)})");

            CommitRecord? storedCommit;
            try
            {
                // A thrown exception and a null commit are both treated as failure and both roll
                // the object back, so a revert is left in place without a commit only if the
                // rollback itself fails.
                storedCommit = _commitService.TryCommit(doc, session, new[] { pendingChange });
            }
            catch (Exception ex)
            {
                var rollbackNote = TryRollback(doc, lookupObject.Id, originalGeometry, originalAttributes, out var rollbackError)
                    ? " The live object was rolled back."
                    : " Rollback also failed: " + rollbackError;
                return Fail(Result.Failure, "commit persistence failed after applying the revert: " + ex.Message + "." + rollbackNote, null, restoreResult.Warnings);
            }

            if (storedCommit is null)
            {
                var rollbackNote = TryRollback(doc, lookupObject.Id, originalGeometry, originalAttributes, out var rollbackError)
                    ? " The live object was rolled back."
                    : " Rollback also failed: " + rollbackError;
                return Fail(Result.Failure, $"revert produced no persisted change for version {ShortId(targetVersion.VersionId)}." + rollbackNote, null, restoreResult.Warnings);
            }

            // Views are redrawn only after a commit has been stored.
            doc.Views.Redraw();
            var liveSummary = lineageNote is null
                ? $"reverted {persistentId} to version {ShortId(targetVersion.VersionId)} in commit {ShortId(storedCommit.Id)}."
                : $"reverted live {ShortId(persistentId)} to ancestor version {ShortId(targetVersion.VersionId)} of {ShortId(targetVersion.PersistentId)} in commit {ShortId(storedCommit.Id)}.";
            // Under lineage the note is added to the warnings, so callers see the redirect even on
            // success.
            var reportedWarnings = lineageNote is null
                ? restoreResult.Warnings
                : restoreResult.Warnings.Concat(new[] { lineageNote }).ToList();
            return new RevertObjectResult(
                Result.Success,
                liveSummary,
                storedCommit,
                reportedWarnings);
        }
        finally
        {
            // EndUndoRecord failures are swallowed so they cannot replace the method's own result
            // or exception.
            try
            {
                doc.EndUndoRecord(undoRecordSerialNumber);
            }
            catch
            {
                // Ignore undo boundary failures.
            }
        }
    }

    /// <summary>
    /// Writes geometry, then attributes, into one live object inside the event guard; because the
    /// guard is entered here, every caller, rollbacks included, runs under it. A false return can
    /// follow a geometry replace that already happened, which is why callers roll back after any
    /// failure.
    /// </summary>
    private bool TryApplySnapshot(RhinoDoc doc, Guid objectId, GeometryBase geometry, ObjectAttributes attributes, out string? errorMessage)
    {
        using (_eventGuard.Enter())
        {
            // If Replace refuses the geometry, a converted form is tried, but only when conversion
            // produced a new instance; types that TryCoerceForReplace passes through unchanged
            // would only repeat the failed call.
            if (!doc.Objects.Replace(objectId, geometry, quiet: true)
                && !(TryCoerceForReplace(geometry, out var coerced)
                    && !ReferenceEquals(coerced, geometry)
                    && doc.Objects.Replace(objectId, coerced, quiet: true)))
            {
                errorMessage = $"Rhino failed to replace live geometry for {objectId} (snapshot type {geometry.ObjectType} could not be applied to the live object).";
                return false;
            }

            // Confirms the object still exists under the same Id before its attributes are
            // touched.
            if (doc.Objects.FindId(objectId) is null)
            {
                errorMessage = $"Rhino replaced object {objectId}, but the live object could not be found afterwards.";
                return false;
            }

            // Failure here leaves the new geometry in place with the old attributes.
            if (!doc.Objects.ModifyAttributes(objectId, attributes, quiet: true))
            {
                errorMessage = $"Rhino failed to restore attributes for {objectId}.";
                return false;
            }

            errorMessage = null;
            return true;
        }
    }

    /// <summary>
    /// Offers a Brep form of geometry that Rhino may not accept as-is. Brep, Mesh, Curve,
    /// PointCloud and Point come back as the same instance with true. Extrusion, Surface and SubD
    /// come back as a new Brep when conversion yields one. Anything else returns false with the
    /// input.
    /// </summary>
    private static bool TryCoerceForReplace(GeometryBase geometry, out GeometryBase coerced)
    {
        switch (geometry)
        {
            case Brep b:
            case Mesh m:
            case Curve c:
            case Rhino.Geometry.PointCloud pc:
            case Point p:
                coerced = geometry;
                return true;
            // Extrusion is tested before Surface because in RhinoCommon an Extrusion is also a
            // Surface and would otherwise take the Surface branch.
            case Extrusion e when e.ToBrep() is { } brepFromExtrusion:
                coerced = brepFromExtrusion;
                return true;
            case Surface s when s.ToBrep() is { } brepFromSurface:
                coerced = brepFromSurface;
                return true;
            case SubD sd when sd.ToBrep(SubDToBrepOptions.Default) is { } brepFromSubD:
                coerced = brepFromSubD;
                return true;
            default:
                coerced = geometry;
                return false;
        }
    }

    /// <summary>
    /// Rollback is TryApplySnapshot with the captured originals, so it also runs inside the event
    /// guard and can fail for the same reasons.
    /// </summary>
    private bool TryRollback(RhinoDoc doc, Guid objectId, GeometryBase originalGeometry, ObjectAttributes originalAttributes, out string? errorMessage)
    {
        return TryApplySnapshot(doc, objectId, originalGeometry, originalAttributes, out errorMessage);
    }

    /// <summary>
    /// Example: the latest version has id v9 and hashes A/B/C. An entry v7 with A/B/C is not
    /// restorable because it matches; v7 with A/B/D is restorable; v9 itself never is. With no
    /// latest version, every non-tombstone entry with a hash qualifies.
    /// </summary>
    private static bool IsRestorableTarget(ObjectHistoryEntry entry, ObjectVersionRecord? latestVersion)
    {
        if (entry.IsTombstone || string.IsNullOrWhiteSpace(entry.ObjectHash))
        {
            return false;
        }

        if (latestVersion is null)
        {
            return true;
        }

        if (string.Equals(entry.VersionId, latestVersion.Id, StringComparison.Ordinal))
        {
            return false;
        }

        return !MatchesVersion(entry, latestVersion);
    }

    /// <summary>
    /// All three hashes must be equal for a match; a differing geometry or attributes hash alone
    /// makes the entry distinct, even when the object hash agrees.
    /// </summary>
    private static bool MatchesVersion(ObjectHistoryEntry entry, ObjectVersionRecord latestVersion)
    {
        return string.Equals(entry.ObjectHash, latestVersion.ObjectHash, StringComparison.Ordinal) &&
               string.Equals(entry.GeometryHash, latestVersion.GeometryHash, StringComparison.Ordinal) &&
               string.Equals(entry.AttributesHash, latestVersion.AttributesHash, StringComparison.Ordinal);
    }

    /// <summary>
    /// Writes the timestamp in year-month-day hour:minute:second form with a literal Z appended; no
    /// conversion is done, so TimestampUtc is taken to be UTC already.
    /// </summary>
    private static string BuildRevertSummary(ObjectHistoryEntry targetVersion)
    {
        return $"RhinoGit revert to {ShortId(targetVersion.VersionId)} ({targetVersion.TimestampUtc:yyyy-MM-dd HH:mm:ss}Z)";
    }

    /// <summary>
    /// A null warning list becomes an empty array so callers can always enumerate the warnings.
    /// </summary>
    private static RevertObjectResult Fail(Result commandResult, string message, CommitRecord? commit = null, IReadOnlyList<string>? warnings = null)
    {
        return new RevertObjectResult(commandResult, message, commit, warnings ?? Array.Empty<string>());
    }

    /// <summary>
    /// Runs the same classification the real revert uses, without editing the document, and returns
    /// counts plus the conflict and added-object lists. An unresolved repository or missing
    /// database yields an all-zero preview rather than an error. Classification reads and
    /// deserializes each before-state blob, so a preview costs about as much as planning the
    /// revert.
    /// </summary>
    public RevertCommitPreview PreviewRevertCommit(RhinoDoc doc, string commitId)
    {
        ArgumentNullException.ThrowIfNull(doc);
        if (string.IsNullOrWhiteSpace(commitId))
        {
            throw new ArgumentException("commitId cannot be null or whitespace.", nameof(commitId));
        }

        if (!_repositoryResolver.TryResolve(doc, out var paths, out _))
        {
            return new RevertCommitPreview(commitId, 0, 0, 0, 0, Array.Empty<RevertCommitConflict>(), Array.Empty<RevertCommitAddedObject>(), Array.Empty<string>());
        }

        if (!File.Exists(paths.DatabasePath))
        {
            return new RevertCommitPreview(commitId, 0, 0, 0, 0, Array.Empty<RevertCommitConflict>(), Array.Empty<RevertCommitAddedObject>(), Array.Empty<string>());
        }

        // The counts passed on are clean plans, conflicting plans, skip reasons and added objects,
        // in that order.
        var classification = ClassifyChanges(doc, paths, commitId);
        return new RevertCommitPreview(
            commitId,
            classification.Plans.Count(plan => !plan.HasConflict),
            classification.Plans.Count(plan => plan.HasConflict),
            classification.SkipReasons.Count,
            classification.AddedObjects.Count,
            classification.Plans.Where(plan => plan.HasConflict).Select(plan => plan.Conflict!).ToList(),
            classification.AddedObjects,
            classification.SkipReasons);
    }

    /// <summary>
    /// Reverts every change recorded in one commit: changed objects get their before-state
    /// snapshot, and objects the commit added can optionally be deleted. Objects modified after the
    /// commit are conflicts, handled by the policy. All edits share one undo record and one new
    /// commit.
    /// </summary>
    public RevertCommitResult RevertCommit(
        RhinoDoc doc,
        string commitId,
        RevertCommitConflictPolicy conflictPolicy = RevertCommitConflictPolicy.AbortIfAnyConflict,
        bool deleteAddedObjects = false)
    {
        ArgumentNullException.ThrowIfNull(doc);
        if (string.IsNullOrWhiteSpace(commitId))
        {
            throw new ArgumentException("commitId cannot be null or whitespace.", nameof(commitId));
        }

        if (!_repositoryResolver.TryResolve(doc, out var paths, out var error))
        {
            return new RevertCommitResult(Result.Nothing, error ?? "repository could not be resolved.", 0, 0, Array.Empty<string>());
        }

        if (!File.Exists(paths.DatabasePath))
        {
            return new RevertCommitResult(Result.Nothing, "repository database not found. Run RhinoGitInit first.", 0, 0, Array.Empty<string>());
        }

        // An empty change set is reported as Result.Nothing before any classification work.
        var changes = _sqliteStore.GetChangesForCommit(paths, commitId);
        if (changes.Count == 0)
        {
            return new RevertCommitResult(Result.Nothing, "commit has no recorded changes.", 0, 0, Array.Empty<string>());
        }

        var classification = ClassifyChanges(doc, paths, commitId);
        // details starts with the skip reasons and gains per-object lines from the policy and
        // later steps; skippedCount tracks how many objects were left out.
        var details = new List<string>(classification.SkipReasons);
        var skippedCount = classification.SkipReasons.Count;

        var conflicts = classification.Plans.Where(plan => plan.HasConflict).ToList();
        var nonConflicting = classification.Plans.Where(plan => !plan.HasConflict).ToList();

        List<RevertPlan> selectedPlans;
        switch (conflictPolicy)
        {
            // Any conflict cancels the whole revert with nothing applied; the skipped count then
            // covers earlier skips, conflicting plans and clean plans alike, but not added
            // objects.
            case RevertCommitConflictPolicy.AbortIfAnyConflict:
                if (conflicts.Count > 0)
                {
                    foreach (var conflict in conflicts)
                    {
                        details.Add($"- conflict {ShortId(conflict.PersistentId)}: {conflict.Conflict!.Reason}");
                    }
                    return new RevertCommitResult(
                        Result.Cancel,
                        $"Revert aborted due to {conflicts.Count} conflict(s). Use Skip or Force to proceed.",
                        0,
                        skippedCount + conflicts.Count + nonConflicting.Count,
                        details);
                }
                selectedPlans = nonConflicting;
                break;

            // Conflicting plans are dropped and counted as skipped; clean plans go ahead.
            case RevertCommitConflictPolicy.SkipConflictedObjects:
                foreach (var conflict in conflicts)
                {
                    details.Add($"- skipped {ShortId(conflict.PersistentId)} (conflict): {conflict.Conflict!.Reason}");
                }
                skippedCount += conflicts.Count;
                selectedPlans = nonConflicting;
                break;

            // All plans go ahead, conflicting ones included, each conflict noted in details;
            // skippedCount stays at the classification count.
            case RevertCommitConflictPolicy.Force:
                foreach (var conflict in conflicts)
                {
                    details.Add($"- forced revert of {ShortId(conflict.PersistentId)} despite conflict: {conflict.Conflict!.Reason}");
                }
                selectedPlans = classification.Plans.ToList();
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(conflictPolicy));
        }

        // Added objects are deleted only on request; otherwise they are neither deleted nor
        // counted as skipped.
        var addsToDelete = deleteAddedObjects
            ? classification.AddedObjects
            : Array.Empty<RevertCommitAddedObject>();

        // With nothing selected and nothing to delete, no undo record is opened and the document
        // is untouched.
        if (selectedPlans.Count == 0 && addsToDelete.Count == 0)
        {
            return new RevertCommitResult(
                Result.Nothing,
                $"No objects could be reverted from commit {ShortId(commitId)}.",
                0,
                skippedCount,
                details);
        }

        // The undo record wraps the whole apply, delete and commit sequence, and the finally
        // closes it on every outcome, including exceptions thrown out of RevertCommitWithUndo.
        var undoRecordSerialNumber = doc.BeginUndoRecord($"RhinoGit revert commit {ShortId(commitId)}");
        try
        {
            return RevertCommitWithUndo(
                doc,
                commitId,
                classification,
                selectedPlans,
                addsToDelete,
                skippedCount,
                details);
        }
        finally
        {
            try
            {
                doc.EndUndoRecord(undoRecordSerialNumber);
            }
            catch
            {
                // Undo boundary failures cannot be recovered.
            }
        }
    }

    /// <summary>
    /// Runs the edits in a fixed order: apply every selected plan, delete the chosen added objects,
    /// then commit all of it at once. A failure in a later phase undoes the earlier ones, deletes
    /// first and restores second, so the document returns to its pre-revert state unless a rollback
    /// step fails. On failure the changed count is 0 and every selected plan and add counts as
    /// skipped.
    /// </summary>
    private RevertCommitResult RevertCommitWithUndo(
        RhinoDoc doc,
        string commitId,
        RevertClassification classification,
        List<RevertPlan> selectedPlans,
        IReadOnlyList<RevertCommitAddedObject> addsToDelete,
        int skippedCount,
        List<string> details)
    {
        // Only the ids that were applied successfully are tracked, so a rollback touches just
        // those objects and the one whose apply failed.
        var appliedRestoreIds = new List<Guid>();
        try
        {
            foreach (var plan in selectedPlans)
            {
                if (!TryApplySnapshot(doc, plan.LiveObjectId, plan.RestoredGeometry, plan.RestoredAttributes, out var applyError))
                {
                    // The failed object may be partly applied (geometry replaced, attributes
                    // rejected), so it is put back with the others.
                    RollbackApplied(doc, selectedPlans, appliedRestoreIds.Append(plan.LiveObjectId).ToList());
                    var message = $"Revert aborted: {applyError ?? $"failed to apply snapshot for {ShortId(plan.PersistentId)}"}. Rolled back {appliedRestoreIds.Count} object(s).";
                    return new RevertCommitResult(Result.Failure, message, 0, skippedCount + selectedPlans.Count + addsToDelete.Count, details);
                }
                appliedRestoreIds.Add(plan.LiveObjectId);
            }
        }
        catch (Exception ex)
        {
            // An exception from any apply rolls back the objects recorded as applied so far.
            RollbackApplied(doc, selectedPlans, appliedRestoreIds);
            return new RevertCommitResult(Result.Failure, $"Revert aborted with exception: {ex.Message}. Rolled back {appliedRestoreIds.Count} object(s).", 0, skippedCount + selectedPlans.Count + addsToDelete.Count, details);
        }

        // Deletes that Rhino refuses are noted in details and the revert continues; only thrown
        // exceptions undo earlier work. deletedAdds holds just the successful deletes, which are
        // the ones UndoDeletes restores and the ones committed.
        var deletedAdds = new List<RevertCommitAddedObject>();
        try
        {
            using (_eventGuard.Enter())
            {
                foreach (var added in addsToDelete)
                {
                    if (doc.Objects.Delete(added.LiveObjectId, quiet: true))
                    {
                        deletedAdds.Add(added);
                    }
                    else
                    {
                        details.Add($"- could not delete added object {ShortId(added.PersistentId)} (locked or referenced).");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            UndoDeletes(doc, deletedAdds);
            RollbackApplied(doc, selectedPlans, appliedRestoreIds);
            return new RevertCommitResult(Result.Failure, $"Revert aborted while deleting added objects: {ex.Message}. Rolled back {appliedRestoreIds.Count} restore(s) and {deletedAdds.Count} delete(s).", 0, skippedCount + selectedPlans.Count + addsToDelete.Count, details);
        }

        // One session covers the whole revert, and every pending change shares this single
        // timestamp.
        var timestampUtc = _clock.UtcNow;
        var session = new CommandSession("RhinoGitRevertCommit", timestampUtc, doc.RuntimeSerialNumber, false);
        session.End(_clock.UtcNow);

        // Each plan becomes a "reverted" change under its live persistent id, which under lineage
        // is the descendant's id rather than the one recorded in the commit.
        var pending = new List<PendingChange>();
        foreach (var plan in selectedPlans)
        {
            var summary = plan.LineageRedirectNote is null
                ? $"RhinoGit revert to {ShortId(plan.BeforeVersion.Id)} (from commit {ShortId(commitId)})"
                : $"RhinoGit revert via lineage: snapshot of {ShortId(plan.PersistentId)} applied to live {ShortId(plan.LivePersistentId)} (from commit {ShortId(commitId)})";
            pending.Add(new PendingChange(
                "reverted",
                plan.LiveObjectId,
                plan.LivePersistentId,
                timestampUtc,
                plan.LiveObjectId,
                plan.LiveObjectId,
                summary));
        }
        // Deleted adds become "deleted" changes whose new-object slot is null.
        foreach (var added in deletedAdds)
        {
            pending.Add(new PendingChange(
                "deleted",
                added.LiveObjectId,
                added.PersistentId,
                timestampUtc,
                added.LiveObjectId,
                null,
                $"RhinoGit revert: deleted object added in commit {ShortId(commitId)}"));
        }

        CommitRecord? storedCommit;
        try
        {
            // As in RevertObject, a thrown commit and a null commit both lead to a full rollback.
            storedCommit = _commitService.TryCommit(doc, session, pending);
        }
        catch (Exception ex)
        {
            UndoDeletes(doc, deletedAdds);
            RollbackApplied(doc, selectedPlans, appliedRestoreIds);
            return new RevertCommitResult(Result.Failure, $"Commit persistence failed after applying revert: {ex.Message}. Rolled back all changes.", 0, skippedCount + selectedPlans.Count + addsToDelete.Count, details);
        }

        if (storedCommit is null)
        {
            UndoDeletes(doc, deletedAdds);
            RollbackApplied(doc, selectedPlans, appliedRestoreIds);
            return new RevertCommitResult(Result.Failure, $"Revert produced no persisted change for commit {ShortId(commitId)}. Rolled back all changes.", 0, skippedCount + selectedPlans.Count + addsToDelete.Count, details);
        }

        // Success lines are built only after the commit, so failed runs carry only skip and policy
        // lines.
        doc.Views.Redraw();

        // Each reverted line is inserted at the front, so these lines appear in reverse plan order
        // ahead of the skip reasons, while lineage notes and warnings are appended at the end.
        // Deleted lines are inserted after this loop, so they come first of all.
        foreach (var plan in selectedPlans)
        {
            details.Insert(0, $"- reverted {ShortId(plan.PersistentId)} to {ShortId(plan.BeforeVersion.Id)}.");
            if (plan.LineageRedirectNote is not null)
            {
                details.Add(plan.LineageRedirectNote);
            }
            foreach (var warning in plan.Warnings)
            {
                details.Add("  warning: " + warning);
            }
        }
        foreach (var added in deletedAdds)
        {
            details.Insert(0, $"- deleted added {ShortId(added.PersistentId)}.");
        }

        // Example: 3 restores, 1 successful delete and 2 skipped give changedCount 4 and a message
        // ending in "2 skipped."; a refused delete counts in neither number.
        var changedCount = selectedPlans.Count + deletedAdds.Count;
        var resultMessage = skippedCount > 0
            ? $"Reverted {selectedPlans.Count} restore(s) + {deletedAdds.Count} delete(s) from commit {ShortId(commitId)} in commit {ShortId(storedCommit.Id)}. {skippedCount} skipped."
            : $"Reverted {selectedPlans.Count} restore(s) + {deletedAdds.Count} delete(s) from commit {ShortId(commitId)} in commit {ShortId(storedCommit.Id)}.";
        return new RevertCommitResult(Result.Success, resultMessage, changedCount, skippedCount, details);
    }

    /// <summary>
    /// Brings back objects this revert deleted, inside the event guard. Each object has its own
    /// try, so one failure does not stop the rest, and failures are not reported.
    /// </summary>
    private void UndoDeletes(RhinoDoc doc, IReadOnlyList<RevertCommitAddedObject> deletedAdds)
    {
        if (deletedAdds.Count == 0)
        {
            return;
        }

        using (_eventGuard.Enter())
        {
            foreach (var added in deletedAdds)
            {
                try
                {
                    // FindId does not find deleted objects, so the deleted one is looked up in the list.
                    var obj = doc.Objects.GetObjectList(new ObjectEnumeratorSettings { DeletedObjects = true, HiddenObjects = true })
                        .FirstOrDefault(candidate => candidate.Id == added.LiveObjectId);
                    // An id not found among the deleted objects is passed over.
                    if (obj is not null)
                    {
                        doc.Objects.Undelete(obj);
                    }
                }
                catch
                {
                    // Ignore rollback failures.
                }
            }
        }
    }

    /// <summary>
    /// Sorts each recorded change of a commit into a restore plan, an added object that may be
    /// deleted, or a skip reason. Plans are built in full here, with the restored geometry and
    /// attributes and a duplicate of the live state for rollback, so applying later only writes
    /// into the document. Lineage redirects, no-op detection and conflict marking happen per
    /// change, independently of other changes.
    /// </summary>
    private RevertClassification ClassifyChanges(RhinoDoc doc, RhinoGitPaths paths, string commitId)
    {
        var changes = _sqliteStore.GetChangesForCommit(paths, commitId);
        var plans = new List<RevertPlan>();
        var skipReasons = new List<string>();
        var addedObjects = new List<RevertCommitAddedObject>();

        foreach (var change in changes)
        {
            if (string.IsNullOrWhiteSpace(change.BeforeVersionId))
            {
                // "added" change: the object didn't exist before; revert deletes it if still present live.
                var live = FindLiveObjectByPersistentId(doc, change.PersistentId);
                if (live is null)
                {
                    skipReasons.Add($"- skipped {ShortId(change.PersistentId)}: was added in this commit but no longer exists.");
                }
                else
                {
                    // The after-version is looked up only for its label; a blank or unknown one
                    // gives "(unknown)".
                    ObjectVersionRecord? afterVersion = null;
                    if (!string.IsNullOrWhiteSpace(change.AfterVersionId))
                    {
                        afterVersion = _sqliteStore.TryGetObjectVersion(paths, change.AfterVersionId!);
                    }
                    addedObjects.Add(new RevertCommitAddedObject(
                        change.PersistentId,
                        live.Id,
                        afterVersion is null ? "(unknown)" : BuildObjectLabel(afterVersion)));
                }
                continue;
            }

            // A before-state that is missing, a tombstone or without a hash has nothing to restore
            // from.
            var beforeVersion = _sqliteStore.TryGetObjectVersion(paths, change.BeforeVersionId!);
            if (beforeVersion is null || beforeVersion.IsTombstone || string.IsNullOrWhiteSpace(beforeVersion.ObjectHash))
            {
                skipReasons.Add($"- skipped {ShortId(change.PersistentId)}: before-state is a tombstone or missing.");
                continue;
            }

            var liveObject = FindLiveObjectByPersistentId(doc, change.PersistentId);
            var targetPersistentId = change.PersistentId;
            string? lineageRedirectNote = null;

            // Lineage is consulted only when no live object carries the change's own id; a live
            // object with that id always wins.
            if (liveObject is null)
            {
                // Fall back to the lineage graph.
                if (TryFindLiveDescendant(doc, paths, change.PersistentId, out var descendant, out var redirectTo, out var ambiguous))
                {
                    liveObject = descendant!;
                    targetPersistentId = redirectTo!;
                    lineageRedirectNote = $"  redirected via lineage: applying snapshot of {ShortId(change.PersistentId)} to live descendant {ShortId(redirectTo!)}.";
                }
                else if (ambiguous)
                {
                    skipReasons.Add($"- skipped {ShortId(change.PersistentId)}: multiple live descendants found via lineage; cannot disambiguate automatically.");
                    continue;
                }
                else
                {
                    skipReasons.Add($"- skipped {ShortId(change.PersistentId)}: live object not found in document (no live descendant via lineage either).");
                    continue;
                }
            }

            // The no-op check compares object hashes and is skipped for redirects, so a live
            // descendant always gets a plan, even if its latest hash equals the ancestor's
            // before-state.
            var latestVersion = _sqliteStore.TryGetLatestObjectVersion(paths, targetPersistentId);
            if (lineageRedirectNote is null
                && latestVersion is not null
                && string.Equals(latestVersion.ObjectHash, beforeVersion.ObjectHash, StringComparison.Ordinal))
            {
                skipReasons.Add($"- skipped {ShortId(change.PersistentId)}: live object already matches the before-state.");
                continue;
            }

            byte[] payload;
            try
            {
                payload = _blobStore.ReadPayload(paths, beforeVersion.ObjectHash!);
            }
            catch (Exception ex)
            {
                skipReasons.Add($"- skipped {ShortId(change.PersistentId)}: blob load failed ({ex.Message}).");
                continue;
            }

            SnapshotRestoreResult restoreResult;
            try
            {
                // The live object's attributes are passed to the restore directly; the rollback
                // copy is duplicated separately when the plan is built.
                restoreResult = _snapshotService.RestoreSnapshot(doc, payload, liveObject.Attributes);
            }
            catch (Exception ex)
            {
                skipReasons.Add($"- skipped {ShortId(change.PersistentId)}: deserialize failed ({ex.Message}).");
                continue;
            }

            // The target id is stamped onto the restored attributes; under lineage it is the
            // descendant's id rather than the snapshot's.
            restoreResult.Attributes.SetUserString("RhinoGit.PersistentId", targetPersistentId);

            // A conflict means the latest stored version is not the one this commit produced, so
            // something changed the object afterwards. Example: the commit wrote v4 and the latest
            // is v6, so a conflict is recorded; with latest v4 there is none. Redirected plans and
            // changes without an after-version are never marked.
            RevertCommitConflict? conflict = null;
            if (lineageRedirectNote is null
                && !string.IsNullOrWhiteSpace(change.AfterVersionId)
                && latestVersion is not null
                && !string.Equals(latestVersion.Id, change.AfterVersionId, StringComparison.Ordinal))
            {
                conflict = new RevertCommitConflict(
                    PersistentId: change.PersistentId,
                    ObjectLabel: BuildObjectLabel(beforeVersion),
                    AfterVersionInCommit: change.AfterVersionId!,
                    CurrentVersion: latestVersion.Id,
                    Reason: $"object was modified after this commit (current version {ShortId(latestVersion.Id)} != commit's after-version {ShortId(change.AfterVersionId!)}).");
            }

            // Rollback needs the original geometry, so an object without geometry gets no plan.
            var originalGeometry = liveObject.Geometry?.Duplicate();
            if (originalGeometry is null)
            {
                skipReasons.Add($"- skipped {ShortId(change.PersistentId)}: live object has no geometry.");
                continue;
            }

            plans.Add(new RevertPlan(
                change.PersistentId,
                targetPersistentId,
                liveObject.Id,
                beforeVersion,
                originalGeometry,
                liveObject.Attributes.Duplicate(),
                restoreResult.Geometry,
                restoreResult.Attributes,
                restoreResult.Warnings,
                lineageRedirectNote,
                conflict));
        }

        return new RevertClassification(plans, addedObjects, skipReasons);
    }

    /// <summary>
    /// Both parts fall back to placeholders, so a version with neither type nor name yields
    /// "(unknown) · (unnamed)".
    /// </summary>
    private static string BuildObjectLabel(ObjectVersionRecord version)
    {
        var name = string.IsNullOrWhiteSpace(version.Name) ? "(unnamed)" : version.Name;
        var objectType = string.IsNullOrWhiteSpace(version.ObjectType) ? "(unknown)" : version.ObjectType;
        return $"{objectType} · {name}";
    }

    /// <summary>
    /// Writes each applied object's original geometry and attributes back, found by live Id and in
    /// the order of appliedIds. Ids without a matching plan are ignored, and individual failures
    /// are not reported.
    /// </summary>
    private void RollbackApplied(RhinoDoc doc, List<RevertPlan> plans, List<Guid> appliedIds)
    {
        // Two plans can target the same live object through lineage; both hold the same original.
        var byId = plans.DistinctBy(plan => plan.LiveObjectId).ToDictionary(plan => plan.LiveObjectId);
        foreach (var id in appliedIds)
        {
            if (!byId.TryGetValue(id, out var plan))
            {
                continue;
            }

            TryApplySnapshot(doc, id, plan.OriginalGeometry, plan.OriginalAttributes, out _);
        }
    }

    /// <summary>
    /// Copies a stored version into a history entry; the timestamp becomes DateTime.MinValue and
    /// the command name null because the version record supplies neither.
    /// </summary>
    private static ObjectHistoryEntry BuildHistoryEntry(
        ObjectVersionRecord version,
        RhinoDoc doc,
        RhinoGitPaths paths)
    {
        return new ObjectHistoryEntry(
            VersionId: version.Id,
            PersistentId: version.PersistentId,
            CommitId: version.CommitId,
            TimestampUtc: DateTime.MinValue,
            CommandName: null,
            ChangeType: version.ChangeType,
            ObjectHash: version.ObjectHash,
            GeometryHash: version.GeometryHash,
            AttributesHash: version.AttributesHash,
            BoundingBoxMin: version.BoundingBoxMin,
            BoundingBoxMax: version.BoundingBoxMax,
            ObjectType: version.ObjectType,
            LayerName: version.LayerName,
            Name: version.Name,
            IsTombstone: version.IsTombstone);
    }

    // Walk lineage descendants of a missing ancestor looking for one that is
    // currently live in the document. Returns false if there are no live descendants
    // or if multiple live descendants exist (ambiguous - we don't want to apply the
    // snapshot to the wrong branch).
    private bool TryFindLiveDescendant(
        RhinoDoc doc,
        RhinoGitPaths paths,
        string ancestorPersistentId,
        out RhinoObject? liveDescendant,
        out string? redirectedPersistentId,
        out bool ambiguous)
    {
        liveDescendant = null;
        redirectedPersistentId = null;
        ambiguous = false;

        // Disabled lineage reports no descendant and no ambiguity, so the caller records the plain
        // not-found reason.
        if (!RhinoGitPlugin.Instance.LineageGraphEnabled)
        {
            return false;
        }

        IReadOnlyList<string> descendants;
        try
        {
            // A lookup exception is treated the same as having no descendants.
            descendants = _sqliteStore.ResolveDescendantPersistentIds(paths, ancestorPersistentId, 16);
        }
        catch
        {
            return false;
        }

        if (descendants.Count == 0)
        {
            return false;
        }

        // The resolver gets the candidate ids and a liveness test; each test scans the whole
        // document, so the cost grows with both the descendant count and the object count.
        var decision = LiveDescendantResolver.Resolve(
            descendants,
            candidate => FindLiveObjectByPersistentId(doc, candidate) is not null);
        switch (decision.Kind)
        {
            case LiveDescendantResolver.DecisionKind.Single:
                redirectedPersistentId = decision.RedirectedPersistentId;
                // The chosen id is looked up again to get the RhinoObject; if it is no longer
                // present, the method returns false with the redirected id still set.
                liveDescendant = FindLiveObjectByPersistentId(doc, redirectedPersistentId!);
                return liveDescendant is not null;
            case LiveDescendantResolver.DecisionKind.Ambiguous:
                ambiguous = true;
                return false;
            // Any other decision kind means no usable live descendant.
            default:
                return false;
        }
    }

    /// <summary>
    /// Scans every non-deleted object, including hidden, locked and reference ones, and returns the
    /// first whose persistent id matches exactly, or null when none does. Each call walks the whole
    /// object table.
    /// </summary>
    private RhinoObject? FindLiveObjectByPersistentId(RhinoDoc doc, string persistentId)
    {
        var settings = new ObjectEnumeratorSettings
        {
            ActiveObjects = true,
            DeletedObjects = false,
            HiddenObjects = true,
            LockedObjects = true,
            NormalObjects = true,
            ReferenceObjects = true
        };

        foreach (var rhinoObject in doc.Objects.GetObjectList(settings))
        {
            if (rhinoObject is null)
            {
                continue;
            }

            if (string.Equals(_objectIdentityService.GetPersistentId(rhinoObject), persistentId, StringComparison.Ordinal))
            {
                return rhinoObject;
            }
        }

        return null;
    }

    /// <summary>
    /// Shortens ids to their first 12 characters for messages; shorter strings come back unchanged.
    /// The input must not be null.
    /// </summary>
    private static string ShortId(string value)
    {
        return value.Length <= 12 ? value : value[..12];
    }

    /// <summary>
    /// Output of ClassifyChanges, consumed by both PreviewRevertCommit and RevertCommit.
    /// </summary>
    private sealed record RevertClassification(
        IReadOnlyList<RevertPlan> Plans,
        IReadOnlyList<RevertCommitAddedObject> AddedObjects,
        IReadOnlyList<string> SkipReasons);

    /// <summary>
    /// One planned restore. PersistentId is the id recorded in the commit and LivePersistentId is
    /// the id written onto the object; they differ only under a lineage redirect. The Original
    /// fields hold the rollback state and the Restored fields the state to apply.
    /// </summary>
    private sealed record RevertPlan(
        string PersistentId,
        string LivePersistentId,
        Guid LiveObjectId,
        ObjectVersionRecord BeforeVersion,
        GeometryBase OriginalGeometry,
        ObjectAttributes OriginalAttributes,
        GeometryBase RestoredGeometry,
        ObjectAttributes RestoredAttributes,
        IReadOnlyList<string> Warnings,
        string? LineageRedirectNote,
        RevertCommitConflict? Conflict)
    {
        /// <summary>
        /// A plan conflicts exactly when classification attached a conflict record to it.
        /// </summary>
        public bool HasConflict => Conflict is not null;
    }
}
