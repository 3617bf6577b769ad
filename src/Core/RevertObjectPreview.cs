/*
 * Immutable summary of whether reverting one object conflicts, with intermediate version count and
 * reason.
 */
namespace RhinoGit.Core;

public sealed record RevertObjectPreview(
    bool HasConflict,
    int IntermediateVersionCount,
    string? CurrentVersionId,
    string Reason);
