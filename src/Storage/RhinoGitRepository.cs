/*
 * Wraps resolved paths and a status snapshot, and initializes the repository on disk and in
 * SQLite.
 */
namespace RhinoGit.Storage;

public sealed class RhinoGitRepository : IRhinoGitRepository
{
    private readonly IRepositoryResolver _resolver;
    private readonly ISqliteStore _sqliteStore;

    public RhinoGitRepository(
        RhinoGitPaths paths,
        IRepositoryResolver resolver,
        ISqliteStore sqliteStore,
        RepositoryStatus status)
    {
        Paths = paths;
        _resolver = resolver;
        _sqliteStore = sqliteStore;
        Status = status;
    }

    public RhinoGitPaths Paths { get; }

    public RepositoryStatus Status { get; private set; }

    public void Initialize()
    {
        _resolver.EnsureLayout(Paths);
        _sqliteStore.Initialize(Paths);

        // The layout is created before the database, and then the flags and schema version are
        // refreshed. The document path and HasSavedDocument stay as they were passed in.
        Status = Status with
        {
            RepositoryExists = true,
            DatabaseExists = true,
            HeadExists = File.Exists(Paths.HeadPath),
            SchemaVersion = _sqliteStore.TryGetSchemaVersion(Paths),
            Message = null
        };
    }
}
