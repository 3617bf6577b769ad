/*
 * Holds one immutable recorded version of an object, tied to a commit and command, with its
 * hashes, bounds and tombstone flag.
 */
namespace RhinoGit.Models;

public sealed record ObjectHistoryEntry(
    string VersionId,
    string PersistentId,
    string CommitId,
    DateTime TimestampUtc,
    string CommandName,
    string ChangeType,
    string ObjectHash,
    string GeometryHash,
    string AttributesHash,
    string BoundingBoxMin,
    string BoundingBoxMax,
    string ObjectType,
    string LayerName,
    string Name,
    bool IsTombstone);
