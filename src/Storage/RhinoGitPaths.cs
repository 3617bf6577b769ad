/*
 * Derives the full repository layout from a document path and creates it on disk. The .rhino-vcs
 * directory sits beside the document and holds db.sqlite, objects, refs with its HEAD file, tmp
 * and locks.
 */
namespace RhinoGit.Storage;

public sealed record RhinoGitPaths(
    string DocumentPath,
    string ProjectDirectory,
    string RepositoryDirectory,
    string DatabasePath,
    string ObjectsDirectory,
    string RefsDirectory,
    string HeadPath,
    string TemporaryDirectory,
    string LocksDirectory)
{
    public const string RepositoryDirectoryName = ".rhino-vcs";

    public static RhinoGitPaths ForDocument(string documentPath)
    {
        if (string.IsNullOrWhiteSpace(documentPath))
        {
            throw new ArgumentException("Document path is required.", nameof(documentPath));
        }

        // A relative path is resolved against the current directory. Example: "C:\p\m.3dm" gives
        // the repository "C:\p\.rhino-vcs" and HEAD "C:\p\.rhino-vcs\refs\HEAD".
        var fullDocumentPath = Path.GetFullPath(documentPath);
        var projectDirectory = Path.GetDirectoryName(fullDocumentPath)
            ?? throw new InvalidOperationException($"Could not determine directory for '{documentPath}'.");
        var repositoryDirectory = Path.Combine(projectDirectory, RepositoryDirectoryName);
        var refsDirectory = Path.Combine(repositoryDirectory, "refs");

        return new RhinoGitPaths(
            fullDocumentPath,
            projectDirectory,
            repositoryDirectory,
            Path.Combine(repositoryDirectory, "db.sqlite"),
            Path.Combine(repositoryDirectory, "objects"),
            refsDirectory,
            Path.Combine(refsDirectory, "HEAD"),
            Path.Combine(repositoryDirectory, "tmp"),
            Path.Combine(repositoryDirectory, "locks"));
    }

    /// <summary>
    /// This can be called repeatedly. Existing directories are left as they are.
    /// </summary>
    public void EnsureLayout()
    {
        Directory.CreateDirectory(RepositoryDirectory);
        Directory.CreateDirectory(ObjectsDirectory);
        Directory.CreateDirectory(RefsDirectory);
        Directory.CreateDirectory(TemporaryDirectory);
        Directory.CreateDirectory(LocksDirectory);

        // HEAD is created empty only when missing, so an existing head reference is never
        // overwritten.
        if (!File.Exists(HeadPath))
        {
            File.WriteAllText(HeadPath, string.Empty);
        }
    }
}
