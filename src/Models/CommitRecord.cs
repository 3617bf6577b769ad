/*
 * Immutable commit record; ParentId, Author and DocumentPath may be null, unlike the other fields.
 */
namespace RhinoGit.Models;

public sealed record CommitRecord(
    string Id,
    string? ParentId,
    DateTime TimestampUtc,
    string CommandName,
    string Message,
    string? Author,
    string? DocumentPath,
    int ChangeCount);
