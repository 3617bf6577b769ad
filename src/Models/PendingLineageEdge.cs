/*
 * Immutable child-to-parent link between persistent ids, tagged with its relationship and command
 * name.
 */
namespace RhinoGit.Models;

public sealed record PendingLineageEdge(
    string ChildPersistentId,
    string ParentPersistentId,
    LineageRelationship Relationship,
    string CommandName);
