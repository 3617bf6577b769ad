/*
 * An immutable snapshot of repository state, built by RepositoryResolver.GetStatus and updated by
 * RhinoGitRepository.
 */
namespace RhinoGit.Storage;

public sealed record RepositoryStatus(
    bool HasSavedDocument,
    bool RepositoryExists,
    bool DatabaseExists,
    bool HeadExists,
    string? DocumentPath,
    string? RepositoryDirectory,
    int? SchemaVersion,
    string? HeadCommitId,
    string? Message);
