/*
 * Builds a Copy lineage edge from a new object's PersistentId to the one it was copied from,
 * returning null when either id is blank or both ids are equal.
 */
using RhinoGit.Models;

namespace RhinoGit.Core;

public static class CopyLineageHelper
{
    public static PendingLineageEdge? TryBuildCopyEdge(string? newPersistentId, string? copiedFromPersistentId, string commandName)
    {
        if (string.IsNullOrWhiteSpace(newPersistentId) || string.IsNullOrWhiteSpace(copiedFromPersistentId))
        {
            return null;
        }

        if (string.Equals(newPersistentId, copiedFromPersistentId, StringComparison.Ordinal))
        {
            return null;
        }

        // "_Copy " becomes "Copy"; a blank command name is stored as null.
        var normalized = string.IsNullOrWhiteSpace(commandName) ? null : commandName.TrimStart('_').Trim();

        return new PendingLineageEdge(
            newPersistentId,
            copiedFromPersistentId,
            LineageRelationship.Copy,
            normalized);
    }
}
