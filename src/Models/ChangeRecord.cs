/*
 * Immutable record holding one change's ids, type, version ids and summary.
 */
namespace RhinoGit.Models;

public sealed record ChangeRecord(
    string Id,
    string CommitId,
    string PersistentId,
    string RhinoGuid,
    string ChangeType,
    string BeforeVersionId,
    string AfterVersionId,
    string Summary);
