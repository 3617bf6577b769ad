/*
 * Immutable snapshot of one object version within a commit, chained to the version before it
 * through the nullable PreviousVersionId.
 */
namespace RhinoGit.Models;

public sealed record ObjectVersionRecord(
    string Id,
    string PersistentId,
    string RhinoGuid,
    string CommitId,
    string ObjectHash,
    string GeometryHash,
    string AttributesHash,
    string ChangeType,
    string? PreviousVersionId,
    string? BoundingBoxMin,
    string? BoundingBoxMax,
    string ObjectType,
    string? LayerName,
    string? Name,
    bool IsTombstone);
