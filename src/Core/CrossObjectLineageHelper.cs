/*
 * Provides lineage helpers for boolean commands. They recognise boolean command names after
 * stripping the scripting underscore prefix. They choose from PendingChange timestamps which
 * deleted input counts as the primary one. They also emit BooleanSecondary edges from that primary
 * to every other deleted input. Each selector falls back to the first listed id when timestamps
 * cannot decide.
 */
using RhinoGit.Models;

namespace RhinoGit.Core;

/// <summary>
/// Best-effort cross-object lineage hints for authoring workflows (primarily BooleanDifference).
/// Binary solid-solid booleans are not identity-preserving for arbitrary inputs.
/// </summary>
public static class CrossObjectLineageHelper
{
    /// <summary>
    /// Case-insensitive, so "_booleandifference" matches.
    /// </summary>
    public static bool IsBooleanDifferenceCommand(string? commandName)
    {
        return IsBooleanLineageCommand(commandName) &&
               NormalizeCommandName(commandName).Equals("BooleanDifference", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank or null names normalize to empty and return false.
    /// </summary>
    public static bool IsBooleanLineageCommand(string? commandName)
    {
        var cmd = NormalizeCommandName(commandName);
        if (cmd.Length == 0)
        {
            return false;
        }

        return cmd.Equals("BooleanDifference", StringComparison.OrdinalIgnoreCase) ||
               cmd.Equals("Boolean2Objects", StringComparison.OrdinalIgnoreCase) ||
               cmd.Equals("BooleanUnion", StringComparison.OrdinalIgnoreCase) ||
               cmd.Equals("BooleanIntersection", StringComparison.OrdinalIgnoreCase) ||
               cmd.Equals("BooleanSplit", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When a boolean command deletes inputs without pairing an added output, select which removal
    /// is most likely to represent the persisted A that the user cuts with B (latest delete wins).
    /// </summary>
    public static string SelectCarryoverPersistentIdFromDeletesOnly(
        IReadOnlyList<PendingChange> changes,
        IReadOnlyList<string> unpairedDeletePersistentIds)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // A single id is returned without reading changes at all.
        if (unpairedDeletePersistentIds.Count == 0)
        {
            throw new ArgumentException("At least one delete PersistentId is required.", nameof(unpairedDeletePersistentIds));
        }

        if (unpairedDeletePersistentIds.Count == 1)
        {
            return unpairedDeletePersistentIds[0];
        }

        string? best = null;
        DateTime bestTime = default;

        foreach (var pid in unpairedDeletePersistentIds)
        {
            var deleteTimes = changes
                .Where(c => c.ChangeType == "deleted" && string.Equals(c.PersistentId, pid, StringComparison.Ordinal))
                .Select(c => c.TimestampUtc)
                .ToList();

            if (deleteTimes.Count == 0)
            {
                continue;
            }

            var latestForThisPid = deleteTimes.Max();
            // Strict comparison keeps the earlier-listed id on equal times; with A deleted at
            // 10:00 and B at 10:05, B is chosen.
            if (best is null || latestForThisPid > bestTime)
            {
                best = pid;
                bestTime = latestForThisPid;
            }
        }

        // When no listed id has a delete in changes, the first listed id is returned.
        return best ?? unpairedDeletePersistentIds[0];
    }

    /// <summary>
    /// When boolean commands add new geometry without an explicit add+delete pair, prefer the
    /// latest unpaired delete that occurred strictly before the new object's first add (the cutter
    /// B is often deleted after A; abort paths should not use that delete).
    /// </summary>
    public static string SelectPrimaryDeletedPersistentIdForNewGeometry(
        IReadOnlyList<PendingChange> changes,
        IReadOnlyList<string> unpairedDeletePersistentIds,
        string newObjectPersistentIdBeforeRewrite)
    {
        ArgumentNullException.ThrowIfNull(changes);
        if (unpairedDeletePersistentIds.Count == 0)
        {
            throw new ArgumentException("At least one unpaired delete PersistentId is required.", nameof(unpairedDeletePersistentIds));
        }

        if (unpairedDeletePersistentIds.Count == 1)
        {
            return unpairedDeletePersistentIds[0];
        }

        // The new object's earliest add time is the cutoff that deletes are measured against.
        var addTimesForNew = changes
            .Where(c => c.ChangeType == "added" && string.Equals(c.PersistentId, newObjectPersistentIdBeforeRewrite, StringComparison.Ordinal))
            .Select(c => c.TimestampUtc)
            .ToList();

        // Without an add for the new object, the choice falls back to the earliest delete.
        if (addTimesForNew.Count == 0)
        {
            return EarliestDeletePersistentId(changes, unpairedDeletePersistentIds);
        }

        var minAddTime = addTimesForNew.Min();
        string? best = null;
        DateTime bestTime = default;

        foreach (var pid in unpairedDeletePersistentIds)
        {
            var deletes = changes
                .Where(c => c.ChangeType == "deleted" && string.Equals(c.PersistentId, pid, StringComparison.Ordinal))
                .Select(c => c.TimestampUtc)
                .ToList();

            if (deletes.Count == 0)
            {
                continue;
            }

            var latestDel = deletes.Max();
            // Compares each id's latest delete with the first add. With the add at t=5, A deleted
            // at t=3 and B at t=7, B is excluded and A chosen; an A also deleted again at t=6
            // would be excluded too.
            if (latestDel >= minAddTime)
            {
                continue;
            }

            if (best is null || latestDel > bestTime)
            {
                best = pid;
                bestTime = latestDel;
            }
        }

        // If every delete falls at or after the add, the earliest delete is used instead.
        return best ?? EarliestDeletePersistentId(changes, unpairedDeletePersistentIds);
    }

    private static string EarliestDeletePersistentId(
        IReadOnlyList<PendingChange> changes,
        IReadOnlyList<string> unpairedDeletePersistentIds)
    {
        string? best = null;
        DateTime bestTime = default;

        foreach (var pid in unpairedDeletePersistentIds)
        {
            var deleteTimes = changes
                .Where(c => c.ChangeType == "deleted" && string.Equals(c.PersistentId, pid, StringComparison.Ordinal))
                .Select(c => c.TimestampUtc)
                .ToList();

            if (deleteTimes.Count == 0)
            {
                continue;
            }

            var t = deleteTimes.Min();
            // Strict comparison keeps the earlier-listed id when earliest times tie.
            if (best is null || t < bestTime)
            {
                best = pid;
                bestTime = t;
            }
        }

        return best ?? unpairedDeletePersistentIds[0];
    }

    public static IReadOnlyList<PendingLineageEdge> ComputeBooleanSecondaryEdges(
        string? commandName,
        string? primaryPersistentId,
        IReadOnlyList<string> unpairedDeletePersistentIds)
    {
        ArgumentNullException.ThrowIfNull(unpairedDeletePersistentIds);
        if (string.IsNullOrWhiteSpace(primaryPersistentId))
        {
            return Array.Empty<PendingLineageEdge>();
        }

        // With one or no deletes there is no input besides the primary to link.
        if (unpairedDeletePersistentIds.Count <= 1)
        {
            return Array.Empty<PendingLineageEdge>();
        }

        var normalized = commandName is null ? null : NormalizeCommandName(commandName);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var results = new List<PendingLineageEdge>(unpairedDeletePersistentIds.Count);

        foreach (var deletedPid in unpairedDeletePersistentIds)
        {
            // Skips blanks, the primary itself and repeated ids, so each other deleted input
            // yields one edge.
            if (string.IsNullOrWhiteSpace(deletedPid) || string.Equals(deletedPid, primaryPersistentId, StringComparison.Ordinal))
            {
                continue;
            }

            if (!seen.Add(deletedPid))
            {
                continue;
            }

            // The primary is the child and each other deleted input the parent.
            results.Add(new PendingLineageEdge(
                primaryPersistentId,
                deletedPid,
                LineageRelationship.BooleanSecondary,
                normalized));
        }

        return results;
    }

    /// <summary>
    /// Null, empty or short ids come back unchanged; a 20-character id with the default limit
    /// returns its first 12 characters.
    /// </summary>
    public static string? ShortPersistentId(string? persistentId, int maxChars = 12)
    {
        if (string.IsNullOrEmpty(persistentId) || persistentId.Length <= maxChars)
        {
            return persistentId;
        }

        return persistentId[..maxChars];
    }

    private static string NormalizeCommandName(string? commandName)
    {
        // Blank input yields an empty string rather than null, so callers can compare and check
        // Length directly.
        if (string.IsNullOrWhiteSpace(commandName))
        {
            return string.Empty;
        }

        // Rhino scripting prefixes built-in commands with "_" (e.g. "_Move").
        return commandName.TrimStart('_').Trim();
    }
}
