/*
 * Groups Rhino object and command events into per-command sessions of pending changes, then
 * commits each session when it ends. Subscribe attaches the handlers. OnBeginCommand opens a
 * CommandSession, and the object handlers append PendingChange rows through RecordChange.
 * OnEndCommand or a new command closes the session through EndAndReportSession. At close, deleted
 * and added persistent ids are paired so new geometry inherits an old identity. The rows are then
 * normalized and passed to the commit service. Two fields carry state between events:
 * _currentSession, and _lineageCarryover, which lets a delete-only Boolean-style command hand one
 * persistent id to the next session.
 */
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using RhinoGit.Models;

namespace RhinoGit.Core;

/// <summary>
/// Dispose only unsubscribes. The handlers are attached to static Rhino events, so a collector that
/// is never disposed stays reachable from those events and keeps recording.
/// </summary>
public sealed class EventCollector : IDisposable
{
    private readonly IClock _clock;
    /// <summary>
    /// While IsActive is true, every event handler returns at once, so no rows are recorded and no
    /// session is opened or closed.
    /// </summary>
    private readonly IEventGuard _eventGuard;
    private readonly IObjectIdentityService _identityService;
    private readonly ICommitService _commitService;
    private readonly PendingChangeNormalizer _normalizer;
    /// <summary>
    /// These settings are delegates, so each check reads the current value and a changed setting
    /// applies to the next event without rebuilding the collector.
    /// </summary>
    private readonly Func<bool> _shouldWriteDebug;
    private readonly Func<bool> _booleanLineageEnabled;
    private readonly Func<bool> _booleanLineageNotify;
    private readonly Func<bool> _lineageGraphEnabled;
    /// <summary>
    /// Optional callback. It is raised for delete, replace and attribute-modify events, but not for
    /// add or undelete.
    /// </summary>
    private readonly Action<Guid>? _onUserLiveObjectModified;
    private bool _isSubscribed;
    /// <summary>
    /// Set by OnBeginCommand and cleared by OnEndCommand and Unsubscribe. While it is null,
    /// RecordChange builds a one-shot implicit session for each change.
    /// </summary>
    private CommandSession? _currentSession;
    /// <summary>
    /// A pending hand-off from a delete-only Boolean-style command to the next session. It is
    /// dropped when it expires, when a session belongs to another document, or once it has been
    /// applied.
    /// </summary>
    private LineageCarryover? _lineageCarryover;

    public EventCollector(
        IClock clock,
        IEventGuard eventGuard,
        IObjectIdentityService identityService,
        ICommitService commitService,
        PendingChangeNormalizer normalizer,
        Func<bool> shouldWriteDebug,
        Action<Guid>? onUserLiveObjectModified = null,
        Func<bool>? booleanLineageEnabled = null,
        Func<bool>? booleanLineageNotify = null,
        Func<bool>? lineageGraphEnabled = null)
    {
        _clock = clock;
        _eventGuard = eventGuard;
        _identityService = identityService;
        _commitService = commitService;
        _normalizer = normalizer;
        _shouldWriteDebug = shouldWriteDebug;
        // Each missing toggle defaults to a delegate returning true, so the lineage features are
        // on unless a caller supplies its own toggle.
        _booleanLineageEnabled = booleanLineageEnabled ?? (() => true);
        _booleanLineageNotify = booleanLineageNotify ?? (() => true);
        _lineageGraphEnabled = lineageGraphEnabled ?? (() => true);
        _onUserLiveObjectModified = onUserLiveObjectModified;
    }

    private void NotifyUserLiveObjectModified(Guid id)
    {
        // No notification is raised while the guard is active, when there is no callback, or for
        // an empty id.
        if (_eventGuard.IsActive || _onUserLiveObjectModified is null || id == Guid.Empty)
            return;
        // Any exception from the callback is swallowed, so a failing listener cannot stop the
        // handler from recording the change that follows.
        try
        {
            _onUserLiveObjectModified(id);
        }
        catch
        {
            // never break Rhino event pipeline
        }
    }

    public bool IsSubscribed => _isSubscribed;

    public void Subscribe()
    {
        // Subscribing twice would attach every handler twice and record each change twice, so a
        // repeat call does nothing.
        if (_isSubscribed)
        {
            return;
        }

        RhinoDoc.AddRhinoObject += OnAddRhinoObject;
        RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
        RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
        RhinoDoc.UndeleteRhinoObject += OnUndeleteRhinoObject;
        RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
        Command.BeginCommand += OnBeginCommand;
        Command.EndCommand += OnEndCommand;
        _isSubscribed = true;
        WriteDebug("RhinoGit: event collector subscribed.");
    }

    public void Unsubscribe()
    {
        if (!_isSubscribed)
        {
            return;
        }

        RhinoDoc.AddRhinoObject -= OnAddRhinoObject;
        RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject;
        RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject;
        RhinoDoc.UndeleteRhinoObject -= OnUndeleteRhinoObject;
        RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
        Command.BeginCommand -= OnBeginCommand;
        Command.EndCommand -= OnEndCommand;
        _isSubscribed = false;
        // The open session is discarded without EndAndReportSession, so its recorded rows are not
        // committed.
        _currentSession = null;
        WriteDebug("RhinoGit: event collector unsubscribed.");
    }

    public void Dispose() => Unsubscribe();

    private void OnBeginCommand(object? sender, CommandEventArgs e)
    {
        if (_eventGuard.IsActive)
        {
            return;
        }

        // If a command begins while another session is still open, the earlier session is closed
        // and committed first, with the reason "interrupted by new command".
        if (_currentSession is not null)
        {
            EndAndReportSession(_currentSession, "interrupted by new command");
        }

        var doc = RhinoDoc.ActiveDoc;
        // The command name is read by reflection, first the English name and then the local name,
        // falling back to "UnknownCommand" when neither property exists.
        var commandName = ReadStringProperty(e, "CommandEnglishName") ?? ReadStringProperty(e, "CommandName") ?? "UnknownCommand";
        // With no active document, the serial number is 0. The last argument is false here; only
        // implicit sessions created in RecordChange pass true.
        _currentSession = new CommandSession(commandName, _clock.UtcNow, doc?.RuntimeSerialNumber ?? 0, false);
        WriteDebug($"RhinoGit Debug: BeginCommand {commandName}");
    }

    private void OnEndCommand(object? sender, CommandEventArgs e)
    {
        if (_eventGuard.IsActive)
        {
            return;
        }

        // An EndCommand with no open session is ignored, for example when its BeginCommand arrived
        // while the guard was active.
        if (_currentSession is null)
        {
            return;
        }

        EndAndReportSession(_currentSession, "end command");
        _currentSession = null;
    }

    private void OnAddRhinoObject(object? sender, RhinoObjectEventArgs e)
    {
        // The document comes from the event args when they expose one, otherwise from the active
        // document. Every object handler resolves the document the same way.
        var doc = ReadObjectProperty<RhinoDoc>(e, "Document") ?? RhinoDoc.ActiveDoc;
        if (_eventGuard.IsActive || doc is null || e.TheObject is null)
        {
            return;
        }

        // Only the add path passes the lineage callback and the current command name, so lineage
        // edges reported while ids are assigned are routed to ReportLineageEdge.
        var persistentId = _identityService.EnsurePersistentId(doc, e.TheObject, reportLineage: ReportLineageEdge, commandName: _currentSession?.CommandName);
        RecordChange(doc, new PendingChange("added", e.TheObject.Id, persistentId, _clock.UtcNow, null, e.TheObject.Id, "Rhino AddRhinoObject"));
    }

    /// <summary>
    /// Records an output → input lineage edge on the current session. Edges observed
    /// outside of a session are dropped.
    /// </summary>
    private void ReportLineageEdge(PendingLineageEdge edge)
    {
        if (_eventGuard.IsActive || !_lineageGraphEnabled())
        {
            return;
        }

        // The session is read once into a local, so the null check and AddLineage act on the same
        // instance.
        var session = _currentSession;
        if (session is null)
        {
            WriteDebug($"RhinoGit Debug: lineage edge dropped (no active session): child={ShortPid(edge.ChildPersistentId)} parent={ShortPid(edge.ParentPersistentId)} kind={edge.Relationship}");
            return;
        }

        session.AddLineage(edge);
        WriteDebug($"RhinoGit Debug: lineage edge captured: child={ShortPid(edge.ChildPersistentId)} parent={ShortPid(edge.ParentPersistentId)} kind={edge.Relationship} cmd={edge.CommandName ?? "<none>"}");
    }

    private void OnDeleteRhinoObject(object? sender, RhinoObjectEventArgs e)
    {
        var doc = ReadObjectProperty<RhinoDoc>(e, "Document") ?? RhinoDoc.ActiveDoc;
        if (_eventGuard.IsActive || doc is null || e.TheObject is null)
        {
            return;
        }

        // Listeners are notified before the identity lookup, so they hear of the delete even if
        // identity or recording throws.
        NotifyUserLiveObjectModified(e.TheObject.Id);
        var persistentId = _identityService.EnsurePersistentId(doc, e.TheObject);
        // For a delete, the before-id is the object's id and the after-id is null. Adds and
        // undeletes use the opposite arrangement.
        RecordChange(
            doc,
            new PendingChange("deleted", e.TheObject.Id, persistentId, _clock.UtcNow, e.TheObject.Id, null, "Rhino DeleteRhinoObject"));
    }

    private void OnUndeleteRhinoObject(object? sender, RhinoObjectEventArgs e)
    {
        var doc = ReadObjectProperty<RhinoDoc>(e, "Document") ?? RhinoDoc.ActiveDoc;
        if (_eventGuard.IsActive || doc is null || e.TheObject is null)
        {
            return;
        }

        // An undelete records like an add, but without lineage reporting or the command name.
        var persistentId = _identityService.EnsurePersistentId(doc, e.TheObject);
        RecordChange(
            doc,
            new PendingChange("undeleted", e.TheObject.Id, persistentId, _clock.UtcNow, null, e.TheObject.Id, "Rhino UndeleteRhinoObject"));
    }

    private void OnReplaceRhinoObject(object? sender, RhinoReplaceObjectEventArgs e)
    {
        // The RhinoReplaceObjectEventArgs API exposes properties with varying names
        // (OldRhinoObject/NewRhinoObject or OldObject/NewObject or TheObject).
        // Read them ourselves to be insulated from SDK drift.
        if (_eventGuard.IsActive)
        {
            return;
        }

        var oldObj = ReadObjectProperty<RhinoObject>(e, "OldRhinoObject")
                     ?? ReadObjectProperty<RhinoObject>(e, "OldObject");
        var newObj = ReadObjectProperty<RhinoObject>(e, "NewRhinoObject")
                     ?? ReadObjectProperty<RhinoObject>(e, "NewObject")
                     ?? ReadObjectProperty<RhinoObject>(e, "TheObject");
        var doc = ReadObjectProperty<RhinoDoc>(e, "Document") ?? RhinoDoc.ActiveDoc;

        // A replace with no resolvable new object is ignored. A missing old object is allowed, but
        // then no id is inherited.
        if (doc is null || newObj is null)
        {
            return;
        }

        if (oldObj is not null)
            NotifyUserLiveObjectModified(oldObj.Id);

        NotifyUserLiveObjectModified(newObj.Id);

        // Read the OLD object's persistent id (if any) so we can mark the new object
        // as a continuation.
        var oldPid = _identityService.GetPersistentId(oldObj);
        // The old object's pid is offered as the preferred id for the new object, and the old
        // object's id is passed as the duplicate to ignore. Both are null when no old object was
        // found.
        var newPid = _identityService.EnsurePersistentId(doc, newObj, preferredPersistentId: oldPid, ignoredDuplicateRhinoObjectId: oldObj?.Id);

        RecordChange(
            doc,
            new PendingChange("replaced", newObj.Id, newPid, _clock.UtcNow, oldObj?.Id, newObj.Id, "Rhino ReplaceRhinoObject"));
    }

    private void OnModifyObjectAttributes(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        if (_eventGuard.IsActive)
        {
            return;
        }

        // Attribute events expose the object under one of two property names, so both are tried.
        var rhinoObject = ReadObjectProperty<RhinoObject>(e, "RhinoObject") ?? ReadObjectProperty<RhinoObject>(e, "TheObject");
        var doc = ReadObjectProperty<RhinoDoc>(e, "Document") ?? RhinoDoc.ActiveDoc;
        if (doc is null || rhinoObject is null)
        {
            return;
        }

        NotifyUserLiveObjectModified(rhinoObject.Id);

        var persistentId = _identityService.EnsurePersistentId(doc, rhinoObject);
        RecordChange(
            doc,
            new PendingChange("attributes_modified", rhinoObject.Id, persistentId, _clock.UtcNow, null, rhinoObject.Id, "Rhino ModifyObjectAttributes"));
    }

    /// <summary>
    /// Cross-object replacement correlation rules:
    /// <list type="number">
    /// <item><description>
    /// <b>Within one command</b>: unpaired <see langword="deleted"/> PIDs and unpaired
    /// <see langword="added"/> PIDs are paired in order; each paired add row is re-tagged with the
    /// delete PID (history continues). Extra unpaired rows on either side are left as they are.
    /// </description></item>
    /// <item><description>
    /// <b>Boolean-style commands</b> (by command name): when exactly one unpaired add exists, the primary
    /// deleted PID is selected for it and the other deletes are linked as secondary lineage edges.
    /// </description></item>
    /// <item><description>
    /// <b>Deletes only, no adds</b> (Boolean-style commands): remember a PID for up to 15 seconds so the
    /// <i>next</i> session can attach the geometry that first appears after the delete-only command.
    /// </description></item>
    /// </list>
    /// </summary>
    private void CorrelateCrossObjectReplacements(CommandSession session)
    {
        // With Boolean lineage turned off, no pairing happens, and any pending carryover is
        // neither applied nor scheduled.
        if (!_booleanLineageEnabled())
        {
            return;
        }
        // A single change can never hold both a delete and an add, so sessions with fewer than two
        // changes skip pairing, unless a pending carryover may attach to their one add.
        if (session.Changes.Count < 2 && _lineageCarryover is null)
        {
            return;
        }

        // If the session's document is gone, nothing is correlated, since the new objects cannot
        // be looked up.
        var doc = TryGetDocument(session.DocumentRuntimeSerialNumber);
        if (doc is null)
        {
            return;
        }

        // The carryover acts only when the session has adds and no unpaired deletes. The groups
        // recomputed next therefore yield zero pairs after it has applied.
        TryApplyLineageCarryover(doc, session);

        var (unpairedDeletes, unpairedAdds) = ComputeUnpairedPersistentIdGroups(session.Changes);

        var deletedCountBefore = unpairedDeletes.Count;
        // Pairs are matched in time order. For example, deletes D1, D2, D3 and adds A1, A2 give
        // D1→A1 and D2→A2, and D3 stays unpaired.
        var numPairs = Math.Min(unpairedDeletes.Count, unpairedAdds.Count);
        // With no pairs, a carryover may be scheduled. The notice then reports whether one is
        // pending.
        if (numPairs == 0)
        {
            TryScheduleLineageCarryover(session, unpairedDeletes, unpairedAdds, pairsAppliedInThisPass: 0);
            WriteBooleanLineageNotice(session, pairsApplied: 0, pairAttempts: 0, unpairedDeleteCountBefore: deletedCountBefore, inheritedFromPid: null, carryoverScheduled: _lineageCarryover is not null);
            return;
        }

        // Boolean-style commands: one new add often hosts history of many deleted profiles (e.g. union of many curves).
        var useBooleanConvergenceLineage =
            CrossObjectLineageHelper.IsBooleanLineageCommand(session.CommandName)
            && unpairedAdds.Count == 1
            && unpairedDeletes.Count >= 1;

        // appliedPairs counts only pairs whose pid was actually inherited. inheritedPid keeps the
        // last such delete pid for the notice.
        var appliedPairs = 0;
        string? inheritedPid = null;

        for (var i = 0; i < numPairs; i++)
        {
            string deletedPid;
            string addedPid;
            // In convergence mode there is exactly one add, so numPairs is 1 and this branch runs
            // once. The primary delete is chosen by the helper rather than by earliest time.
            if (useBooleanConvergenceLineage && i == 0)
            {
                addedPid = unpairedAdds[0];
                deletedPid = CrossObjectLineageHelper.SelectPrimaryDeletedPersistentIdForNewGeometry(
                    session.Changes,
                    unpairedDeletes,
                    addedPid);
                // The remaining deletes become secondary lineage edges only when the lineage graph
                // is enabled.
                if (_lineageGraphEnabled())
                {
                    foreach (var edgeExtra in CrossObjectLineageHelper.ComputeBooleanSecondaryEdges(session.CommandName, deletedPid, unpairedDeletes))
                        session.AddLineage(edgeExtra);
                }
            }
            else
            {
                deletedPid = unpairedDeletes[i];
                addedPid = unpairedAdds[i];
            }

            // A pair is skipped when no "added" row carries the pid, or when the object has left
            // the document before the session closed.
            var addedChange = session.Changes.FirstOrDefault(c => c.ChangeType == "added" && string.Equals(c.PersistentId, addedPid, StringComparison.Ordinal));
            if (addedChange is null)
            {
                continue;
            }

            // The after-id is preferred, with the row's own object id as the fallback.
            var rhinoId = addedChange.AfterRhinoObjectId ?? addedChange.RhinoObjectId;
            var newRhinoObj = doc.Objects.FindId(rhinoId);
            if (newRhinoObj is null)
            {
                continue;
            }

            // Inherit the deleted object's PID through the identity service so the
            // attribute change persists onto the brand-new RhinoObject. The change row's
            // PersistentId is then re-pointed at the deleted PID so future commits (and
            // History) see a continuation rather than a fresh identity.
            try
            {
                // The return value is discarded. What matters is that the new object now carries
                // the deleted pid.
                _ = _identityService.EnsurePersistentId(doc, newRhinoObj, preferredPersistentId: deletedPid);
            }
            catch (Exception inheritEx)
            {
                WriteDebug($"RhinoGit Debug: failed to inherit pid {deletedPid} for added object {rhinoId}: {inheritEx.Message}");
                // A failed inherit skips the pair. It is not counted and its rows keep their pid.
                continue;
            }

            // Every row with the added pid is re-tagged, not only the "added" row. For example, an
            // attribute change to the same new object also moves to the deleted pid.
            for (var j = 0; j < session.Changes.Count; j++)
            {
                if (string.Equals(session.Changes[j].PersistentId, addedPid, StringComparison.Ordinal))
                {
                    session.Changes[j] = session.Changes[j] with
                    {
                        PersistentId = deletedPid,
                        Summary = $"correlated with deleted {ShortPid(deletedPid)} ({session.CommandName})"
                    };
                }
            }

            appliedPairs++;
            inheritedPid = deletedPid;
            WriteDebug($"RhinoGit Debug: cross-object replace detected: deleted={ShortPid(deletedPid)} -> added={rhinoId} (inherited pid)");
        }

        TryScheduleLineageCarryover(session, unpairedDeletes, unpairedAdds, pairsAppliedInThisPass: appliedPairs);
        // numPairs is passed as the number of attempts, so the notice can tell "attempted but none
        // applied" from "nothing to pair".
        WriteBooleanLineageNotice(session, appliedPairs, numPairs, deletedCountBefore, inheritedPid, carryoverScheduled: false);
    }

    private void TryApplyLineageCarryover(RhinoDoc doc, CommandSession session)
    {
        if (_lineageCarryover is null)
        {
            return;
        }

        // An expired carryover is dropped before it can match, so a much later command never
        // inherits from it.
        if (_clock.UtcNow > _lineageCarryover.ExpiresUtc)
        {
            _lineageCarryover = null;
            return;
        }

        // A session in another document also drops the carryover, because the pid belongs to the
        // earlier document.
        if (session.DocumentRuntimeSerialNumber != _lineageCarryover.DocumentSerial)
        {
            _lineageCarryover = null;
            return;
        }

        var (unpairedDeletes, unpairedAdds) = ComputeUnpairedPersistentIdGroups(session.Changes);
        // When the session has no adds, or still has unpaired deletes, the carryover is left
        // pending for a later session until it expires.
        if (unpairedAdds.Count == 0 || unpairedDeletes.Count > 0)
        {
            return;
        }

        var preferred = _lineageCarryover.PreferredPersistentId;
        // Only the earliest unpaired add inherits, because the groups are ordered by their first
        // timestamp.
        var addedPid = unpairedAdds[0];
        var addedChange = session.Changes.FirstOrDefault(c => c.ChangeType == "added" && string.Equals(c.PersistentId, addedPid, StringComparison.Ordinal));
        if (addedChange is null)
        {
            return;
        }

        var rhinoId = addedChange.AfterRhinoObjectId ?? addedChange.RhinoObjectId;
        var newRhinoObj = doc.Objects.FindId(rhinoId);
        if (newRhinoObj is null)
        {
            return;
        }

        try
        {
            _ = _identityService.EnsurePersistentId(doc, newRhinoObj, preferredPersistentId: preferred);
        }
        catch (Exception ex)
        {
            WriteDebug($"RhinoGit Debug: carryover inherit failed pid={preferred} rhino={rhinoId}: {ex.Message}");
            // On failure, the carryover stays pending and the session's rows keep their own pid.
            return;
        }

        for (var j = 0; j < session.Changes.Count; j++)
        {
            if (string.Equals(session.Changes[j].PersistentId, addedPid, StringComparison.Ordinal))
            {
                session.Changes[j] = session.Changes[j] with
                {
                    PersistentId = preferred,
                    Summary = $"carryover lineage from prior command ({session.CommandName})"
                };
            }
        }

        // The cluster lists the preferred pid first and then the secondaries, rebuilding the
        // delete set of the origin command for the edge helper.
        if (_lineageGraphEnabled() && _lineageCarryover.SecondaryPersistentIds.Count > 0)
        {
            var mergedDeleteCluster = new List<string>(_lineageCarryover.SecondaryPersistentIds.Count + 1)
            {
                preferred,
            };
            mergedDeleteCluster.AddRange(_lineageCarryover.SecondaryPersistentIds);
            foreach (var edge in CrossObjectLineageHelper.ComputeBooleanSecondaryEdges(_lineageCarryover.OriginCommandName, preferred, mergedDeleteCluster))
                session.AddLineage(edge);
        }

        // The carryover is single-use. It is cleared as soon as it has been applied.
        _lineageCarryover = null;
        WriteDebug($"RhinoGit Debug: cross-session lineage carryover applied -> pid {ShortPid(preferred)}");
        if (_booleanLineageNotify())
        {
            var prefixShort = CrossObjectLineageHelper.ShortPersistentId(preferred, maxChars: 12);
            RhinoApp.WriteLine($"RhinoGit: Linked new geometry to carried-over history ({prefixShort}…). Command: {session.CommandName.TrimStart('_')}.");
        }
    }

    private void TryScheduleLineageCarryover(
        CommandSession session,
        IReadOnlyList<string> unpairedDeletes,
        IReadOnlyList<string> unpairedAdds,
        int pairsAppliedInThisPass = 0)
    {
        // Only Boolean-style commands schedule a carryover, and only when they left deletes but no
        // adds and paired nothing.
        if (!CrossObjectLineageHelper.IsBooleanLineageCommand(session.CommandName))
        {
            return;
        }
        // Pairs already applied in this session: nothing to carry over.
        if (pairsAppliedInThisPass > 0)
        {
            return;
        }
        // Adds in this session are the continuation — nothing to carry over.
        if (unpairedAdds.Count > 0)
        {
            return;
        }
        // Need at least one dangling removal.
        if (unpairedDeletes.Count < 1)
        {
            return;
        }

        // Select the preferred delete; keep the remaining ones as secondary ids.
        var preferred = CrossObjectLineageHelper.SelectCarryoverPersistentIdFromDeletesOnly(session.Changes, unpairedDeletes);
        // The secondary ids exclude the preferred one and are made distinct with ordinal
        // comparison.
        var secondary = unpairedDeletes
            .Where(p => !string.Equals(p, preferred, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Any earlier carryover is replaced. A carryover created at time t matches sessions that
        // close no later than t+15 s.
        _lineageCarryover = new LineageCarryover(
            session.DocumentRuntimeSerialNumber,
            PreferredPersistentId: preferred,
            SecondaryPersistentIds: secondary,
            OriginCommandName: session.CommandName,
            ExpiresUtc: _clock.UtcNow.AddSeconds(15.0));

        WriteDebug($"RhinoGit Debug: scheduled lineage carryover for next session -> pid {ShortPid(preferred)} (+{secondary.Count} secondary)");
    }

    private static (List<string> Deleted, List<string> Added) ComputeUnpairedPersistentIdGroups(
        IReadOnlyList<PendingChange> changes)
    {
        // Rows without a persistent id are ignored. The others are grouped by exact,
        // case-sensitive pid.
        var pidGroups = changes
            .Where(c => !string.IsNullOrWhiteSpace(c.PersistentId))
            .GroupBy(c => c.PersistentId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        // A pid counts as an unpaired delete when its rows include a delete and no add or replace.
        // An attributes_modified row beside the delete still counts. Groups are ordered by their
        // earliest row.
        var unpairedDeletes = pidGroups
            .Where(kv => IsPureChangeGroup(kv.Value, "deleted") && !kv.Value.Any(c => c.ChangeType == "added"))
            .OrderBy(kv => kv.Value.Min(c => c.TimestampUtc))
            .Select(kv => kv.Key)
            .ToList();

        var unpairedAdds = pidGroups
            .Where(kv => IsPureChangeGroup(kv.Value, "added") && !kv.Value.Any(c => c.ChangeType == "deleted"))
            .OrderBy(kv => kv.Value.Min(c => c.TimestampUtc))
            .Select(kv => kv.Key)
            .ToList();

        return (unpairedDeletes, unpairedAdds);
    }

    private void WriteBooleanLineageNotice(
        CommandSession session,
        int pairsApplied,
        int pairAttempts,
        int unpairedDeleteCountBefore,
        string? inheritedFromPid,
        bool carryoverScheduled)
    {
        // Notices go to the command line only when notifications are on and the command is
        // Boolean-style.
        if (!_booleanLineageNotify() || !CrossObjectLineageHelper.IsBooleanLineageCommand(session.CommandName))
            return;

        // Leading underscores are trimmed, so a name such as "_BooleanUnion" prints as
        // "BooleanUnion".
        var cmd = session.CommandName.TrimStart('_');

        if (pairsApplied > 0 && inheritedFromPid is not null)
        {
            var prefix = CrossObjectLineageHelper.ShortPersistentId(inheritedFromPid, 12);
            RhinoApp.WriteLine(
                $"RhinoGit: [{cmd}] Result object inherits version history from removed object {prefix}… (primary lineage).");
            // The extra line appears only when more than one delete was unpaired before pairing,
            // meaning some history stayed separate.
            if (unpairedDeleteCountBefore > 1)
                RhinoApp.WriteLine("RhinoGit: Other removed object(s) keep separate history entries in the timeline.");
            return;
        }

        if (carryoverScheduled)
        {
            RhinoApp.WriteLine(
                $"RhinoGit: [{cmd}] Deletes recorded; will try to attach the next new object's history when it appears (short carry-over window).");
            return;
        }

        // When pairs were attempted but none applied, the user is pointed to the debug events.
        if (pairAttempts > 0)
            RhinoApp.WriteLine(
                $"RhinoGit: [{cmd}] Could not attach the result to a removed object's history (enable RhinoGitDebugEvents for details).");
    }

    private static string ShortPid(string pid)
    {
        // Ids of 12 characters or fewer are returned whole; longer ones are cut to their first 12.
        return pid.Length <= 12 ? pid : pid[..12];
    }

    private void RecordChange(RhinoDoc doc, PendingChange change)
    {
        var createdSession = false;
        var session = _currentSession;
        if (session is null)
        {
            // Outside a command, each change gets its own session named "ImplicitChange" on the
            // event's document.
            session = new CommandSession("ImplicitChange", _clock.UtcNow, doc.RuntimeSerialNumber, true);
            createdSession = true;
        }

        session.Add(change);
        WriteDebug($"RhinoGit Debug: event {change.ChangeType} rhino={change.RhinoObjectId} pid={change.PersistentId ?? "<none>"}");

        if (createdSession)
        {
            // One-shot implicit session: seal and report immediately so a change that
            // arrives outside BeginCommand+EndCommand still produces a commit.
            EndAndReportSession(session, "implicit event");
        }
    }

    private void EndAndReportSession(CommandSession session, string reason)
    {
        // Correlation rewrites rows in session.Changes before normalization, so the normalizer and
        // the commit both see the inherited pids.
        session.End(_clock.UtcNow);
        CorrelateCrossObjectReplacements(session);
        var normalized = _normalizer.Normalize(session.Changes);
        WriteDebug($"RhinoGit Debug: EndSession {session.CommandName} ({reason}) raw={session.Changes.Count} normalized={normalized.Count}");
        foreach (var change in normalized)
        {
            WriteDebug($"RhinoGit Debug:   {change.ChangeType} rhino={change.RhinoObjectId} pid={change.PersistentId ?? "<none>"} {change.Summary}");
        }

        // A closed document skips persistence, although the normalized rows are still written to
        // the debug log.
        var doc = TryGetDocument(session.DocumentRuntimeSerialNumber);
        if (doc is null)
        {
            WriteDebug($"RhinoGit Debug:   skipped persistence because document {session.DocumentRuntimeSerialNumber} is no longer available.");
            return;
        }

        // Commit failures are printed and not rethrown, so an event handler never throws into
        // Rhino.
        try
        {
            var commit = _commitService.TryCommit(doc, session, normalized);
            if (commit is not null)
            {
                // Commit ids longer than 12 characters are shortened for the log.
                var shortId = commit.Id.Length > 12 ? commit.Id[..12] : commit.Id;
                WriteDebug($"RhinoGit Debug:   persisted commit={shortId} changes={commit.ChangeCount}");
            }
            else
            {
                WriteDebug("RhinoGit Debug:   no persisted commit written.");
            }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"RhinoGit: commit persistence failed for {session.CommandName}: {ex.Message}");
        }
    }

    private void WriteDebug(string message)
    {
        if (_shouldWriteDebug())
        {
            RhinoApp.WriteLine(message);
        }
    }

    private static string? ReadStringProperty(object source, string propertyName)
    {
        // Only public instance properties are found. A missing property, or a null value, yields
        // null.
        var property = source.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        return property?.GetValue(source)?.ToString();
    }

    private static T? ReadObjectProperty<T>(object source, string propertyName) where T : class
    {
        var property = source.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        // A value of the wrong type also yields null, because of the "as" cast.
        return property?.GetValue(source) as T;
    }

    private static RhinoDoc? TryGetDocument(uint runtimeSerialNumber)
    {
        // The lookup matches only a public static overload taking a single uint.
        var method = typeof(RhinoDoc).GetMethod(
            "FromRuntimeSerialNumber",
            BindingFlags.Public | BindingFlags.Static,
            binder: null,
            types: new[] { typeof(uint) },
            modifiers: null);

        // The method is looked up at run time and the active document stands in when it is not
        // found; either is taken only when it is the session's document, so a closed one gives null.
        var doc = method?.Invoke(null, new object[] { runtimeSerialNumber }) as RhinoDoc ?? RhinoDoc.ActiveDoc;
        return doc?.RuntimeSerialNumber == runtimeSerialNumber ? doc : null;
    }

    internal static bool IsPureChangeGroup(IReadOnlyList<PendingChange> group, string changeType)
    {
        // A group is pure for a type when it has at least one row of that type and no "replaced"
        // row. For example, deleted plus attributes_modified is pure for "deleted", while deleted
        // plus replaced is not.
        return group.Any(c => c.ChangeType == changeType) && group.All(c => c.ChangeType != "replaced");
    }

    /// <summary>
    /// Holds the document serial, the chosen pid, the other deleted pids, the originating command
    /// and the expiry time in UTC.
    /// </summary>
    private sealed record LineageCarryover(
        uint DocumentSerial,
        string PreferredPersistentId,
        IReadOnlyList<string> SecondaryPersistentIds,
        string OriginCommandName,
        DateTime ExpiresUtc);
}
