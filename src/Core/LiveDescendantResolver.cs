using System;
using System.Collections.Generic;

namespace RhinoGit.Core;

/// <summary>
/// Pure policy that decides whether a <c>Copied</c> (or other) <see cref="RhinoGit.Models.LineageEdge"/>
/// target should be redirected to a live Rhino object based on how many of the edge's resolved
/// descendants are currently live in the document.
/// </summary>
public static class LiveDescendantResolver
{
    /// <summary>
    /// Outcome of a redirect attempt.
    /// </summary>
    /// <param name="Kind">High-level branch.</param>
    /// <param name="RedirectedPersistentId">
    /// The single live descendant when <see cref="Kind"/> is <see cref="DecisionKind.Single"/>;
    /// null otherwise.
    /// </param>
    /// <param name="LiveCandidates">
    /// All descendants that passed the liveness predicate, in the caller's original order.
    /// </param>
    public sealed record Decision(
        DecisionKind Kind,
        string? RedirectedPersistentId,
        IReadOnlyList<string> LiveCandidates);

    /// <summary>
    /// Branch chosen by <see cref="Resolve"/>.
    /// </summary>
    public enum DecisionKind
    {
        /// <summary>No descendant is live.</summary>
        None,

        /// <summary>Exactly one descendant is live.</summary>
        Single,

        /// <summary>More than one descendant is live; no single redirect target is chosen.</summary>
        Ambiguous,
    }

    /// <summary>
    /// Resolve a multi-target Copied edge against the current set of live descendants.
    /// </summary>
    /// <param name="descendantPersistentIds">
    /// Ordered list of <c>RhinoGit.PersistentId</c> values for descendants attached to a
    /// multi-target Copied edge.
    /// </param>
    /// <param name="isLive">
    /// Predicate that tells whether a single persistent id is live in the document.
    /// </param>
    public static Decision Resolve(
        IReadOnlyList<string> descendantPersistentIds,
        Func<string, bool> isLive)
    {
        // Returns None, Single or Ambiguous by the number of live ids; blank ids are skipped and
        // never passed to isLive.
        ArgumentNullException.ThrowIfNull(descendantPersistentIds);
        ArgumentNullException.ThrowIfNull(isLive);

        var live = new List<string>();
        // Input order is kept, so LiveCandidates lists live ids in the caller's order and the
        // Single target is the only survivor.
        foreach (var persistentId in descendantPersistentIds)
        {
            if (string.IsNullOrWhiteSpace(persistentId))
            {
                continue;
            }

            if (isLive(persistentId))
            {
                live.Add(persistentId);
            }
        }

        // The same live list is returned in every branch, so callers can show the candidates even
        // when no redirect is chosen.
        return live.Count switch
        {
            0 => new Decision(DecisionKind.None, null, live),
            1 => new Decision(DecisionKind.Single, live[0], live),
            _ => new Decision(DecisionKind.Ambiguous, null, live),
        };
    }
}
