/*
 * Defines immutable records that report what reverting one commit would do before anything is
 * changed. RevertCommitPreview carries the commit id, four outcome counts and three lists, holding
 * RevertCommitConflict and RevertCommitAddedObject entries plus skip reasons as strings. The
 * records contain no logic, so whatever builds a preview decides every value.
 */
using System;
using System.Collections.Generic;

namespace RhinoGit.Core;
/// <summary>One reverted object whose created copy would be removed.</summary>
public sealed record RevertCommitAddedObject(
    string PersistentId,
    Guid LiveObjectId,
    string ObjectLabel);

/// <summary>
/// Read-only preview of the RevertCommit operation.
/// </summary>
public sealed record RevertCommitPreview
{
    /// <summary>
    /// Each argument is stored exactly as given, with no null or range checks, and nothing here
    /// ties a count to the length of its matching list.
    /// </summary>
    public RevertCommitPreview(string CommitId, int RevertableCount, int ConflictCount, int SkippedCount, int DeletableAddedCount, IReadOnlyList<RevertCommitConflict> Conflicts, IReadOnlyList<RevertCommitAddedObject> AddedObjects, IReadOnlyList<string> SkipReasons)
    {
        this.CommitId = CommitId;
        this.RevertableCount = RevertableCount;
        this.ConflictCount = ConflictCount;
        this.SkippedCount = SkippedCount;
        this.DeletableAddedCount = DeletableAddedCount;
        this.Conflicts = Conflicts;
        this.AddedObjects = AddedObjects;
        this.SkipReasons = SkipReasons;
    }

    /// <summary>
    /// The properties are init-only, so an adjusted preview is made with a with-expression rather
    /// than by changing one in place.
    /// </summary>
    public string CommitId { get; init; }
    public int RevertableCount { get; init; }
    public int ConflictCount { get; init; }
    public int SkippedCount { get; init; }
    public int DeletableAddedCount { get; init; }

    public IReadOnlyList<RevertCommitConflict> Conflicts { get; init; }
    public IReadOnlyList<RevertCommitAddedObject> AddedObjects { get; init; }
    public IReadOnlyList<string> SkipReasons { get; init; }

    /// <summary>
    /// Returns the eight values in constructor order, so a preview can be unpacked positionally
    /// into eight variables.
    /// </summary>
    public void Deconstruct(out string CommitId, out int RevertableCount, out int ConflictCount, out int SkippedCount, out int DeletableAddedCount, out IReadOnlyList<RevertCommitConflict> Conflicts, out IReadOnlyList<RevertCommitAddedObject> AddedObjects, out IReadOnlyList<string> SkipReasons)
    {
        CommitId = this.CommitId;
        RevertableCount = this.RevertableCount;
        ConflictCount = this.ConflictCount;
        SkippedCount = this.SkippedCount;
        DeletableAddedCount = this.DeletableAddedCount;
        Conflicts = this.Conflicts;
        AddedObjects = this.AddedObjects;
        SkipReasons = this.SkipReasons;
    }
}

/// <summary>
/// One object that could not be reverted cleanly, with the reason.
/// </summary>
public sealed record RevertCommitConflict(
    string PersistentId,
    string ObjectLabel,
    string AfterVersionInCommit,
    string CurrentVersion,
    string Reason);
