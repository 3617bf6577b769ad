/*
 * Turns the active Rhino document into repository paths next to its saved .3dm file and reports
 * repository status. Status comes from checking which files exist and querying the SQLite store
 * for the head commit and schema version. Documents that are null or unsaved get an error message
 * instead of an exception.
 */
using Rhino;

namespace RhinoGit.Storage;

public sealed class RepositoryResolver : IRepositoryResolver
{
    public const string RepositoryDirectoryName = ".rhino-vcs";
    private readonly ISqliteStore _sqliteStore;

    public RepositoryResolver(ISqliteStore sqliteStore)
    {
        _sqliteStore = sqliteStore;
    }

    public bool TryResolve(RhinoDoc? doc, out RhinoGitPaths? paths, out string? errorMessage)
    {
        // The out values are cleared first, so every false return leaves paths null.
        paths = null;
        errorMessage = null;

        if (doc is null)
        {
            errorMessage = "No active Rhino document.";
            return false;
        }

        var documentPath = doc.Path;
        // An unsaved document has an empty path, and there is no directory to put the repository
        // in.
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            errorMessage = "RhinoGit requires a saved .3dm document so the .rhino-vcs repository can live next to it.";
            return false;
        }

        paths = ResolveFromDocumentPath(documentPath);
        return true;
    }

    public RhinoGitPaths ResolveFromDocumentPath(string documentPath)
        => RhinoGitPaths.ForDocument(documentPath);

    public void EnsureLayout(RhinoGitPaths paths)
        => paths.EnsureLayout();

    public RepositoryStatus GetStatus(RhinoDoc? doc)
    {
        if (!TryResolve(doc, out var paths, out var resolveError))
        {
            // Every flag is false and every path is null, and the message carries the reason
            // resolution failed.
            return new RepositoryStatus(false, false, false, false, null, null, null, null, resolveError);
        }

        var repositoryExists = Directory.Exists(paths!.RepositoryDirectory);
        var databaseExists = File.Exists(paths.DatabasePath);
        var headExists = File.Exists(paths.HeadPath);
        // The head commit is queried when either the database or the HEAD file exists. A blank
        // result is reported as null.
        var headCommitId = databaseExists || headExists ? _sqliteStore.TryGetHeadCommitId(paths) : null;
        var schemaVersion = databaseExists ? _sqliteStore.TryGetSchemaVersion(paths) : null;

        return new RepositoryStatus(
            true,
            repositoryExists,
            databaseExists,
            headExists,
            paths.DocumentPath,
            paths.RepositoryDirectory,
            schemaVersion,
            string.IsNullOrWhiteSpace(headCommitId) ? null : headCommitId,
            repositoryExists ? null : "Repository not initialized. Run RhinoGitInit.");
    }
}
