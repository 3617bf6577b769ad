/*
 * Serves as the Rhino plug-in entry point and builds every service once, in dependency order,
 * exposing them through get-only properties and a static Instance. OnLoad registers a per-document
 * panel and only then creates and subscribes the event collector. The collector reads the settings
 * and the debug flag through callbacks, and it forwards changed object ids to the preview and diff
 * services. OnShutdown disposes those two services and the collector, and clears the collector
 * field.
 */
using System;
using System.Runtime.InteropServices;
using RhinoGit.Core;
using RhinoGit.Storage;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoGit.UI;

namespace RhinoGit;

[Guid("2B74D19B-A85E-4A7D-8F92-71F8F0C365F0")]
public sealed class RhinoGitPlugin : PlugIn
{
    /// <summary>
    /// Assigned in the constructor and null until Rhino constructs the plug-in, so code that needs
    /// the services reaches them through this property.
    /// </summary>
    public static RhinoGitPlugin? Instance { get; private set; } = null;
    public static Guid PluginGuid { get; } = typeof(RhinoGitPlugin).GUID;
    /// <summary>
    /// Starts as true and is flipped by ToggleDebugLogging. The event collector reads it through a
    /// lambda, so a toggle applies to later events without resubscribing.
    /// </summary>
    public bool DebugLoggingEnabled { get; private set; } = true;

    public RhinoGitPlugin()
    {
        Instance = this;

        // The order matters because each service receives the ones built above it. For example,
        // RepositoryResolver needs SqliteStore, and RevertService needs CommitService. A get-only
        // property read before its assignment is still null, so moving a line up would pass null.
        EventGuard = new EventGuard();
        Clock = new SystemClock();
        IdGenerator = new GuidIdGenerator();
        SqliteStore = new SqliteStore();
        RepositoryResolver = new RepositoryResolver(SqliteStore);
        ObjectIdentityService = new ObjectIdentityService(IdGenerator, EventGuard);
        SnapshotService = new SnapshotService();
        BlobStore = new BlobStore(Clock, SqliteStore);
        CommitService = new CommitService(Clock, IdGenerator, RepositoryResolver, SnapshotService, BlobStore, SqliteStore, EventGuard);
        RevertService = new RevertService(Clock, RepositoryResolver, ObjectIdentityService, SnapshotService, BlobStore, SqliteStore, CommitService, EventGuard);
        DiffService = new DiffService();
        RestorePreviewService = new RestorePreviewService(RepositoryResolver, BlobStore, SnapshotService);
        CommitDiffService = new CommitDiffService(
            RepositoryResolver,
            BlobStore,
            SnapshotService,
            SqliteStore);
    }

    /// <summary>
    /// Persisted in the plug-in's settings under this key, and true when the key has never been
    /// set. The two properties below follow the same pattern.
    /// </summary>
    public bool BooleanLineageEnabled
    {
        get => Settings.GetBool("BooleanLineageEnabled", true);
        set => Settings.SetBool("BooleanLineageEnabled", value);
    }

    public bool BooleanLineageNotify
    {
        get => Settings.GetBool("BooleanLineageNotify", true);
        set => Settings.SetBool("BooleanLineageNotify", value);
    }

    public bool LineageGraphEnabled
    {
        get => Settings.GetBool("LineageGraphEnabled", true);
        set => Settings.SetBool("LineageGraphEnabled", value);
    }

    public IEventGuard EventGuard { get; }

    public IClock Clock { get; }

    public IIdGenerator IdGenerator { get; }

    public Storage.ISqliteStore SqliteStore { get; }

    public Storage.IBlobStore BlobStore { get; }

    public Storage.IRepositoryResolver RepositoryResolver { get; }

    public IObjectIdentityService ObjectIdentityService { get; }

    public ISnapshotService SnapshotService { get; }

    public ICommitService CommitService { get; }

    public IRevertService RevertService { get; }

    public IDiffService DiffService { get; }

    public IRestorePreviewService RestorePreviewService { get; }

    public ICommitDiffService CommitDiffService { get; }

    /// <summary>
    /// False before OnLoad creates the collector, after a failed panel registration, and after
    /// shutdown clears the field.
    /// </summary>
    public bool IsEventCollectorSubscribed => _eventCollector?.IsSubscribed ?? false;

    private EventCollector? _eventCollector;

    public void ToggleDebugLogging() => DebugLoggingEnabled = !DebugLoggingEnabled;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        try
        {
#pragma warning disable CS0612
            Panels.RegisterPanel(
                this,
                typeof(RhinoGit.UI.RhinoGitPanel),
                "RhinoGit",
                RhinoGit.UI.PanelIcon.Get(),
                PanelType.PerDoc);
#pragma warning restore CS0612
        }
        catch (Exception ex)
        {
            // Load fails and Rhino shows this message. The method returns before the event
            // collector is created, so no events are collected in this case.
            errorMessage = "RhinoGit failed to register the RhinoGit panel: " + ex.Message;
            return LoadReturnCode.ErrorShowDialog;
        }

        // The settings and the debug flag are passed as lambdas, so the collector sees their
        // current values on each use instead of the values at load. Each modified object id is
        // sent to both the restore preview and the commit diff services.
        _eventCollector = new EventCollector(
            Clock,
            EventGuard,
            ObjectIdentityService,
            CommitService,
            new PendingChangeNormalizer(),
            () => DebugLoggingEnabled,
            objectId =>
            {
                RestorePreviewService.NotifyLiveObjectModified(objectId);
                CommitDiffService.NotifyLiveObjectModified(objectId);
            },
            () => BooleanLineageEnabled,
            () => BooleanLineageNotify,
            () => LineageGraphEnabled);
        _eventCollector.Subscribe();
        return LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        // A service is disposed only when the property holds this concrete class.
        if (RestorePreviewService is RestorePreviewService restorePreviewService)
        {
            restorePreviewService.Dispose();
        }

        if (CommitDiffService is CommitDiffService commitDiffService)
        {
            commitDiffService.Dispose();
        }

        // Clearing the field makes IsEventCollectorSubscribed report false after shutdown.
        _eventCollector?.Dispose();
        _eventCollector = null;
        base.OnShutdown();
    }
}
