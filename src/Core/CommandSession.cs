/*
 * Collects the pending changes and lineage edges recorded while a single command runs against one
 * document, which is identified by its runtime serial number. Callers append entries through Add
 * and AddLineage, then call End to record the finish time.
 */
using RhinoGit.Models;

namespace RhinoGit.Core;

public sealed class CommandSession
{
    public CommandSession(string commandName, DateTime startedUtc, uint documentRuntimeSerialNumber, bool isImplicit = false)
    {
        CommandName = commandName;
        StartedUtc = startedUtc;
        DocumentRuntimeSerialNumber = documentRuntimeSerialNumber;
        IsImplicit = isImplicit;
    }

    public string CommandName { get; }

    public DateTime StartedUtc { get; }

    /// <summary>
    /// Null until End is called; a later End call overwrites the earlier value.
    /// </summary>
    public DateTime? EndedUtc { get; private set; }

    public uint DocumentRuntimeSerialNumber { get; }

    public bool IsImplicit { get; }

    public List<PendingChange> Changes { get; } = new();

    public List<PendingLineageEdge> PendingLineage { get; } = new();

    public void Add(PendingChange change) => Changes.Add(change);

    public void AddLineage(PendingLineageEdge edge) => PendingLineage.Add(edge);

    public void End(DateTime endedUtc) => EndedUtc = endedUtc;
}
