/*
 * Gives Rhino objects a persistent id stored as a user string on their attributes, and keeps each
 * id unique among the document's non-deleted objects. EnsurePersistentId takes the preferred,
 * existing or newly generated id and scans the document for another holder. On a clash it records
 * the clashing id as the copied-from value and generates a fresh id. Writes run inside an event
 * guard scope, so the guard is active while ModifyAttributes runs. An optional callback receives a
 * lineage edge when an id was regenerated.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using RhinoGit.Models;

namespace RhinoGit.Core;

public sealed class ObjectIdentityService : IObjectIdentityService
{
    private readonly IIdGenerator _idGenerator;
    private readonly IEventGuard _eventGuard;

    public ObjectIdentityService(IIdGenerator idGenerator, IEventGuard eventGuard)
    {
        _idGenerator = idGenerator;
        _eventGuard = eventGuard;
    }

    public string? GetPersistentId(RhinoObject? rhinoObject)
        => rhinoObject?.Attributes.GetUserString("RhinoGit.PersistentId");

    public string EnsurePersistentId(
        RhinoDoc doc,
        RhinoObject rhinoObject,
        string? preferredPersistentId = null,
        Guid? ignoredDuplicateRhinoObjectId = null,
        Action<PendingLineageEdge>? reportLineage = null,
        string? commandName = null)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(rhinoObject);

        string? existingPersistentId = GetPersistentId(rhinoObject);
        // A non-blank preferred id wins over the stored one. A blank or null preferred id falls
        // back to the existing user string.
        string? persistentId = !string.IsNullOrWhiteSpace(preferredPersistentId)
            ? preferredPersistentId
            : existingPersistentId;
        string? copiedFrom = rhinoObject.Attributes.GetUserString(
            "RhinoGit.CopiedFromPersistentId");

        bool shouldWrite = false;
        bool regeneratedForDuplicate = false;

        if (string.IsNullOrWhiteSpace(persistentId))
        {
            persistentId = _idGenerator.NewId("obj");
            shouldWrite = true;
        }

        // Rewrites whenever the chosen id differs from what is stored. A preferred "obj_a" on an
        // object holding "obj_b" is rewritten even without a clash.
        if (!string.Equals(existingPersistentId, persistentId, StringComparison.Ordinal))
        {
            shouldWrite = true;
        }

        // persistentId is non-blank here because the blank case was replaced above. On a clash,
        // any copied-from value read earlier is replaced by the clashing id.
        if (HasDuplicatePersistentId(doc, rhinoObject, persistentId!, ignoredDuplicateRhinoObjectId))
        {
            copiedFrom = persistentId;
            persistentId = _idGenerator.NewId("obj");
            shouldWrite = true;
            regeneratedForDuplicate = true;
        }

        if (shouldWrite)
        {
            WriteIdentity(doc, rhinoObject, persistentId!, copiedFrom);
        }

        // The callback sees an edge only when an id was regenerated, and only if TryBuildCopyEdge
        // returns one.
        if (regeneratedForDuplicate && reportLineage is not null)
        {
            PendingLineageEdge? edge = CopyLineageHelper.TryBuildCopyEdge(
                persistentId!,
                copiedFrom,
                commandName);
            if (edge is not null)
            {
                // A throwing callback does not undo the write, and the new id is still returned.
                try
                {
                    reportLineage(edge);
                }
                catch
                {
                    // Lineage reporting is advisory.
                }
            }
        }

        return persistentId!;
    }

    private bool HasDuplicatePersistentId(
        RhinoDoc doc,
        RhinoObject target,
        string persistentId,
        Guid? ignoredDuplicateRhinoObjectId)
    {
        // Hidden, locked and reference objects count as holders. Deleted objects do not, so their
        // ids can be reused.
        var settings = new ObjectEnumeratorSettings
        {
            ActiveObjects = true,
            DeletedObjects = false,
            HiddenObjects = true,
            LockedObjects = true,
            NormalObjects = true,
            ReferenceObjects = true,
        };

        // Each call scans the whole object list, so the cost grows with document size.
        foreach (RhinoObject? candidate in doc.Objects.GetObjectList(settings))
        {
            if (candidate is null || candidate.Id == target.Id)
            {
                continue;
            }

            if (ignoredDuplicateRhinoObjectId.HasValue
                && candidate.Id == ignoredDuplicateRhinoObjectId.Value)
            {
                continue;
            }

            if (string.Equals(
                    GetPersistentId(candidate),
                    persistentId,
                    StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private void WriteIdentity(
        RhinoDoc doc,
        RhinoObject rhinoObject,
        string persistentId,
        string? copiedFromPersistentId)
    {
        using IDisposable _ = _eventGuard.Enter();

        // The attributes are edited on a copy, and the copy then replaces the object's attributes
        // through ModifyAttributes.
        ObjectAttributes attributes = rhinoObject.Attributes.Duplicate();
        attributes.SetUserString(
            "RhinoGit.PersistentId",
            persistentId);

        // The copied-from key is set only when it names a different non-blank id. Otherwise any
        // value already on the copied attributes stays as it was.
        if (!string.IsNullOrWhiteSpace(copiedFromPersistentId)
            && !string.Equals(
                copiedFromPersistentId,
                persistentId,
                StringComparison.Ordinal))
        {
            attributes.SetUserString(
                "RhinoGit.CopiedFromPersistentId",
                copiedFromPersistentId!);
        }

        doc.Objects.ModifyAttributes(rhinoObject.Id, attributes, quiet: true);
    }
}
