/*
 * One object change event. The before and after ids and the summary are optional, and a merge of
 * events fills them.
 */
using System;

namespace RhinoGit.Core;

public sealed record PendingChange(
    string ChangeType,
    Guid RhinoObjectId,
    string? PersistentId,
    DateTime TimestampUtc,
    Guid? BeforeRhinoObjectId = null,
    Guid? AfterRhinoObjectId = null,
    string? Summary = null);
