using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using RhinoGit.Models;

namespace RhinoGit.Core;

/// <summary>
/// Decides what a whole-commit revert does with objects whose current version is no longer the
/// commit's after-version.
/// </summary>
public enum RevertCommitConflictPolicy
{
    /// <summary>
    /// Refuse the revert entirely if any change has a conflict.
    /// </summary>
    AbortIfAnyConflict,

    /// <summary>
    /// Skip conflicted objects and revert the rest.
    /// </summary>
    SkipConflictedObjects,

    /// <summary>
    /// Overwrite diverged objects back to the commit's before-snapshot.
    /// </summary>
    Force
}

/// <summary>
/// Restores single objects to saved versions and undoes whole commits, and records each successful
/// restore as a new commit.
/// </summary>
public interface IRevertService
{
    bool TryGetRestorableVersions(
        RhinoDoc doc,
        string persistentId,
        int limit,
        out IReadOnlyList<ObjectHistoryEntry> versions,
        out string? errorMessage);

    RevertObjectPreview PreviewRevertObject(
        RhinoDoc doc,
        RhinoObject rhinoObject,
        ObjectHistoryEntry targetVersion);

    RevertObjectResult RevertObject(
        RhinoDoc doc,
        RhinoObject rhinoObject,
        ObjectHistoryEntry targetVersion);

    RevertCommitPreview PreviewRevertCommit(RhinoDoc doc, string commitId);

    RevertCommitResult RevertCommit(
        RhinoDoc doc,
        string commitId,
        RevertCommitConflictPolicy conflictPolicy = RevertCommitConflictPolicy.AbortIfAnyConflict,
        bool deleteAddedObjects = false);
}

public sealed record RevertObjectPreview(
    bool IsDivergent,
    int NewerVersionCount,
    string? LiveVersionId,
    string? DivergenceMessage);

public sealed record RevertObjectResult(
    Result CommandResult,
    string Message,
    CommitRecord? Commit,
    IReadOnlyList<string> Warnings);
