/*
 * Collapses raw change events into at most one event per object. Events are grouped by persistent
 * id, or by Rhino object id when that is blank, and sorted by timestamp. The change types present
 * in a group pick one net type by a fixed precedence. MergeChange builds the result from the
 * group's last event, using the earliest before id and the latest after id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoGit.Core;

public sealed class PendingChangeNormalizer
{
    public IReadOnlyList<PendingChange> Normalize(IEnumerable<PendingChange> rawChanges)
    {
        var result = new List<PendingChange>();

        // Output follows the order in which keys first appear. An event with a persistent id and
        // one without it for the same object fall into separate groups.
        foreach (IGrouping<string, PendingChange> group in rawChanges.GroupBy(ChangeKey))
        {
            // OrderBy is stable, so events with equal timestamps keep their input order.
            var ordered = group
                .OrderBy(c => c.TimestampUtc)
                .ToList();

            if (ordered.Count == 0)
            {
                continue;
            }

            PendingChange last = ordered[^1];

            bool hasAdded = ordered.Any(c => c.ChangeType == "added");
            bool hasDeleted = ordered.Any(c => c.ChangeType == "deleted");
            bool hasReplaced = ordered.Any(c => c.ChangeType == "replaced");
            bool hasModified = ordered.Any(c => c.ChangeType == "attributes_modified");
            bool hasUndelete = ordered.Any(c => c.ChangeType == "undeleted");

            // The first delete or add tells whether the object existed before, the last whether it
            // exists after: delete then add becomes replaced, delete..delete deleted, add..add added,
            // and add then delete means the object came and went, so the group emits nothing.
            if (hasAdded && hasDeleted && !hasReplaced && !hasUndelete)
            {
                int deletedIndex = ordered.FindIndex(c => c.ChangeType == "deleted");
                int addedIndex = ordered.FindIndex(c => c.ChangeType == "added");
                // Trace: [deleted, added] gives deletedIndex 0 < addedIndex 1, so the object
                // existed before, and last added 1 > last deleted 0, so it exists after: replaced.
                // [added, deleted, added] gives added, and [added, deleted] gives nothing.
                bool existsAfter = ordered.FindLastIndex(c => c.ChangeType == "added") > ordered.FindLastIndex(c => c.ChangeType == "deleted");
                bool existedBefore = deletedIndex >= 0 && addedIndex >= 0 && deletedIndex < addedIndex;
                string? netType = existedBefore ? (existsAfter ? "replaced" : "deleted") : (existsAfter ? "added" : null);

                if (netType is not null)
                {
                    result.Add(
                        MergeChange(
                            ordered,
                            netType,
                            $"{ordered.Count} raw event(s) normalized from delete/add to {netType}"));
                }

                continue;
            }

            // Any replaced event wins over every other type in the group, including add/delete
            // mixes and attribute edits.
            if (hasReplaced)
            {
                result.Add(
                    MergeChange(
                        ordered,
                        "replaced",
                        $"{ordered.Count} raw event(s) normalized to replaced"));
                continue;
            }

            // Reached also when an added event is present, because an undelete skips the first
            // branch. Delete and undelete together net to replaced.
            if (hasDeleted && hasUndelete)
            {
                result.Add(
                    MergeChange(
                        ordered,
                        "replaced",
                        $"{ordered.Count} raw event(s) normalized from delete/undelete"));
                continue;
            }

            if (hasDeleted)
            {
                result.Add(
                    MergeChange(
                        ordered,
                        "deleted",
                        $"{ordered.Count} raw event(s) normalized to deleted"));
                continue;
            }

            if (hasAdded)
            {
                result.Add(
                    MergeChange(
                        ordered,
                        "added",
                        $"{ordered.Count} raw event(s) normalized to added"));
                continue;
            }

            // Only attribute edits remain at this point. Several edits fold into one event that
            // keeps the latest state.
            if (hasModified)
            {
                result.Add(
                    MergeChange(
                        ordered,
                        "attributes_modified",
                        $"{ordered.Count} raw event(s) normalized to attributes_modified"));
                continue;
            }

            // A group with only unrecognised types passes its latest event through unchanged, with
            // no merged ids or summary.
            result.Add(last);
        }

        return result;
    }

    private static PendingChange MergeChange(
        IReadOnlyList<PendingChange> ordered,
        string changeType,
        string summary)
    {
        PendingChange first = ordered[0];
        PendingChange last = ordered[^1];

        // FirstOrDefault over Guid? gives null when no event carries a before id.
        Guid? beforeId = ordered
            .Select(c => c.BeforeRhinoObjectId)
            .FirstOrDefault(id => id.HasValue);

        Guid? afterId = ordered
            .Select(c => c.AfterRhinoObjectId)
            .LastOrDefault(id => id.HasValue);

        // Timestamp and other fields come from the last event. The object id prefers the after id,
        // then the before id, so a first event with before G1 and a last event with after G2
        // yields G2.
        return last with
        {
            ChangeType = changeType,
            RhinoObjectId = afterId ?? beforeId ?? last.RhinoObjectId,
            PersistentId = last.PersistentId ?? first.PersistentId,
            BeforeRhinoObjectId = beforeId,
            AfterRhinoObjectId = afterId,
            Summary = summary,
        };
    }

    private static string ChangeKey(PendingChange change)
    {
        if (!string.IsNullOrWhiteSpace(change.PersistentId))
        {
            return "pid:" + change.PersistentId;
        }

        // The "pid:" and "rhino:" prefixes keep the two kinds of key from colliding. "N" formats
        // the Guid as 32 hex digits.
        return $"rhino:{change.RhinoObjectId:N}";
    }
}
