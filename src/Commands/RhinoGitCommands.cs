/*
 * Defines the Rhino commands that front the plugin, along with the shared constants, enums and
 * service and storage interfaces the rest of the plugin codes against. Each command reaches its
 * services through the RhinoGitPlugin.Instance singleton, so they share its resolver, SQLite
 * store, event guard and debug-logging state. Init runs in a fixed order: resolve paths, ensure
 * the layout, initialize the store, then read back the schema version. Status instead takes a
 * single RepositoryStatus value from the resolver and prints it. It only prints full detail when
 * that value reports a saved document.
 */
using System;
using System.Collections.Generic;
using Rhino;
using RhinoGit.Models;
using RhinoGit.Storage;
using RhinoGit.UI;
using RhinoCommand = Rhino.Commands.Command;

namespace RhinoGit.Commands
{
    /// <summary>
    /// Opens the main panel for the active document. Exceptions are caught so that a panel failure
    /// is printed on the command line and returned as Failure rather than propagating out of the
    /// command.
    /// </summary>
    public sealed class RhinoGitCommand : RhinoCommand
    {
        /// <summary>
        /// EnglishName is the name the user types at the Rhino command prompt; the other commands
        /// follow the same RhinoGit prefix.
        /// </summary>
        public override string EnglishName => "RhinoGit";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            try
            {
                RhinoGitPanels.OpenMainPanel(doc);
                return Rhino.Commands.Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("RhinoGit: failed to open the panel: " + ex.Message); return Rhino.Commands.Result.Failure;
            }
        }
    }

    /// <summary>
    /// Diagnostic command that flips the plugin's debug-logging flag and prints the current
    /// event-collection state.
    /// </summary>
    public sealed class RhinoGitDebugEventsCommand : RhinoCommand
    {
        public override string EnglishName => "RhinoGitDebugEvents";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            RhinoGitPlugin plugin = RhinoGitPlugin.Instance;
            // The toggle happens before anything is printed, so the first line reports the state
            // after the flip, not before it.
            plugin.ToggleDebugLogging();
            RhinoApp.WriteLine("RhinoGit: event debug logging " + (plugin.DebugLoggingEnabled ? "enabled" : "disabled") + ".");
            // The collector subscription and the guard's IsActive are read independently here, so
            // this line shows whether event capture is wired up at the moment the command runs.
            RhinoApp.WriteLine("RhinoGit: collector=" + (plugin.IsEventCollectorSubscribed ? "subscribed" : "not subscribed") + " guard=" + (plugin.EventGuard.IsActive ? "active" : "inactive") + ".");
            return Rhino.Commands.Result.Success;
        }
    }

    /// <summary>
    /// Creates or prepares the repository for the current document and reports where it lives.
    /// </summary>
    public sealed class RhinoGitInitCommand : RhinoCommand
    {
        public override string EnglishName => "RhinoGitInit";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            RhinoGitPlugin plugin = RhinoGitPlugin.Instance;
            // A resolution failure is not treated as an error result: the resolver's message is
            // printed and the command returns Nothing, leaving the repository untouched.
            if (!plugin.RepositoryResolver.TryResolve(doc, out RhinoGitPaths paths, out string error))
            {
                RhinoApp.WriteLine("RhinoGit: " + error);
                return Rhino.Commands.Result.Nothing;
            }

            // Any exception from the layout, store-initialization or schema-read steps aborts with
            // Failure and the exception message. Steps that already ran are not undone.
            try
            {
                plugin.RepositoryResolver.EnsureLayout(paths);
                plugin.SqliteStore.Initialize(paths);
                // The schema version is nullable, and a null value does not fail init. It is
                // printed as "unknown" instead.
                int? schemaVersion = plugin.SqliteStore.TryGetSchemaVersion(paths);

                RhinoApp.WriteLine("RhinoGit: repository initialized.");
                RhinoApp.WriteLine("RhinoGit: repo=" + paths.RepositoryDirectory);
                RhinoApp.WriteLine("RhinoGit: db=" + paths.DatabasePath);
                RhinoApp.WriteLine("RhinoGit: schema_version=" + (schemaVersion?.ToString() ?? "unknown"));
                return Rhino.Commands.Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("RhinoGit: init failed: " + ex.Message); return Rhino.Commands.Result.Failure;
            }
        }
    }

    /// <summary>
    /// Read-only report of the repository state for the current document.
    /// </summary>
    public sealed class RhinoGitStatusCommand : RhinoCommand
    {
        public override string EnglishName => "RhinoGitStatus";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // GetStatus takes the document directly and returns a status object even when no
            // repository can be resolved. Callers branch on its flags rather than on a Try result.
            RepositoryStatus status = RhinoGitPlugin.Instance.RepositoryResolver.GetStatus(doc);
            // When there is no saved document, only the status message is printed and the command
            // returns Nothing.
            if (!status.HasSavedDocument)
            {
                RhinoApp.WriteLine("RhinoGit: " + status.Message);
                return Rhino.Commands.Result.Nothing;
            }

            RhinoApp.WriteLine("RhinoGit status");
            RhinoApp.WriteLine("  document: " + status.DocumentPath);
            RhinoApp.WriteLine("  repo:     " + status.RepositoryDirectory);
            RhinoApp.WriteLine("  layout:   " + (status.RepositoryExists ? "found" : "missing"));
            RhinoApp.WriteLine("  db:       " + (status.DatabaseExists ? "found" : "missing"));
            // A null schema version is shown as "not initialized" and a null HEAD as "<empty>", so
            // a freshly created repository with no commits still prints a complete report.
            RhinoApp.WriteLine("  schema:   " + (status.SchemaVersion?.ToString() ?? "not initialized"));
            RhinoApp.WriteLine("  HEAD:     " + (status.HeadCommitId ?? "<empty>"));
            // The note line appears only when the message has non-whitespace text, so a healthy
            // repository prints no trailing note.
            if (!string.IsNullOrWhiteSpace(status.Message))
            {
                RhinoApp.WriteLine("  note:     " + status.Message);
            }
            return Rhino.Commands.Result.Success;
        }
    }
}

namespace RhinoGit.Core
{
    /// <summary>
    /// Change kinds are plain lowercase strings rather than an enum. Comparisons must match these
    /// exact values, for example "attributes_modified".
    /// </summary>
    public static class ChangeKind
    {
        public const string Added = "added";
        public const string Deleted = "deleted";
        public const string Replaced = "replaced";
        public const string Reverted = "reverted";
        public const string AttributesModified = "attributes_modified";
        public const string Undeleted = "undeleted";
    }

    /// <summary>
    /// The numeric values are explicit (0, 1, 2). This display mode is shared by both the
    /// commit-diff and restore-preview services.
    /// </summary>
    public enum CommitDiffDisplayMode
    {
        Wireframe = 0,
        Shaded = 1,
        Ghost = 2
    }

    /// <summary>
    /// Abstracts reading the current UTC time behind an interface.
    /// </summary>
    public interface IClock
    {
        DateTime UtcNow { get; }
    }

    /// <summary>
    /// The commit-diff and restore-preview interfaces expose the same display-mode,
    /// PreviewAutoHidden and NotifyLiveObjectModified shape. A caller can treat them alike,
    /// although one keys on a commit ID and the other on an object version.
    /// </summary>
    public interface ICommitDiffService
    {
        bool IsActive { get; }
        string ActiveCommitId { get; }
        int LastBeforeCount { get; }
        int LastAfterCount { get; }
        CommitDiffDisplayMode DisplayMode { get; }

        event Action PreviewAutoHidden;
        void SetDisplayMode(CommitDiffDisplayMode mode);
        void Show(Rhino.RhinoDoc doc, string commitId);
        void Hide();
        void NotifyLiveObjectModified(Guid liveObjectId);
    }

    public interface ICommitService
    {
        RhinoGit.Models.CommitRecord TryCommit(Rhino.RhinoDoc doc, CommandSession session, IReadOnlyList<PendingChange> normalizedChanges);
    }

    public interface IDiffService
    {
        RhinoGit.Models.SemanticDiff Compare(RhinoGit.Models.ObjectHistoryEntry before, RhinoGit.Models.ObjectHistoryEntry after);
    }

    /// <summary>
    /// Enter returns an IDisposable scope, so callers pair each Enter with disposal. The debug
    /// command reads IsActive to show the guard's state.
    /// </summary>
    public interface IEventGuard
    {
        bool IsActive { get; }
        IDisposable Enter();
    }

    public interface IIdGenerator
    {
        string NewId(string prefix);
    }

    public interface IObjectIdentityService
    {
        /// <summary>
        /// Every parameter after rhinoObject is optional and defaults to null, so the simplest call
        /// passes only the document and the object.
        /// </summary>
        string EnsurePersistentId(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject rhinoObject, string? preferredPersistentId = null, Guid? ignoredDuplicateRhinoObjectId = null, Action<PendingLineageEdge>? reportLineage = null, string? commandName = null);
        string? GetPersistentId(Rhino.DocObjects.RhinoObject rhinoObject);
    }

    public interface IRestorePreviewService
    {
        bool IsActive { get; }
        string ActiveVersionId { get; }
        Guid? PreviewedLiveObjectId { get; }
        CommitDiffDisplayMode DisplayMode { get; }

        event Action PreviewAutoHidden;
        void SetDisplayMode(CommitDiffDisplayMode mode);
        void Show(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject liveObject, RhinoGit.Models.ObjectHistoryEntry entry);
        void Hide();
        void NotifyLiveObjectModified(Guid liveObjectId);
    }

    public interface IRevertService
    {
        bool TryGetRestorableVersions(Rhino.RhinoDoc doc, string persistentId, int limit, out IReadOnlyList<RhinoGit.Models.ObjectHistoryEntry> versions, out string errorMessage);
        RevertObjectPreview PreviewRevertObject(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject rhinoObject, RhinoGit.Models.ObjectHistoryEntry targetVersion);
        RevertObjectResult RevertObject(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject rhinoObject, RhinoGit.Models.ObjectHistoryEntry targetVersion);
        RevertCommitPreview PreviewRevertCommit(Rhino.RhinoDoc doc, string commitId);
        /// <summary>
        /// By default, reverting a commit aborts when any conflict exists and does not delete
        /// objects that the commit added.
        /// </summary>
        RevertCommitResult RevertCommit(Rhino.RhinoDoc doc, string commitId, RevertCommitConflictPolicy conflictPolicy = RevertCommitConflictPolicy.AbortIfAnyConflict, bool deleteAddedObjects = false);
    }

    public interface ISnapshotService
    {
        RhinoGit.Models.ObjectSnapshot CreateSnapshot(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject rhinoObject);
        SnapshotRestoreResult RestoreSnapshot(Rhino.RhinoDoc doc, byte[] payload, Rhino.DocObjects.ObjectAttributes? baseAttributes);
        bool TryComputeGeometryMetrics(byte[] snapshotPayload, out RhinoGit.Models.GeometryMetrics metrics);
    }

    /// <summary>
    /// Conflict handling options for a commit revert. AbortIfAnyConflict (0) is the default used by
    /// IRevertService.RevertCommit.
    /// </summary>
    public enum RevertCommitConflictPolicy
    {
        AbortIfAnyConflict = 0,
        SkipConflictedObjects = 1,
        Force = 2
    }

    /// <summary>
    /// Every key is built from the shared prefix, so PersistentId becomes "RhinoGit.PersistentId".
    /// Changing Prefix changes every key at once.
    /// </summary>
    public static class RhinoGitUserStrings
    {
        public const string Prefix = "RhinoGit.";
        public const string PersistentId = Prefix + "PersistentId";
        public const string CreatedCommit = Prefix + "CreatedCommit";
        public const string LastCommit = Prefix + "LastCommit";
        public const string VersionId = Prefix + "VersionId";
        public const string CopiedFromPersistentId = Prefix + "CopiedFromPersistentId";
    }
}

namespace RhinoGit.Storage
{
    /// <summary>
    /// Blob storage is addressed by object hash together with the resolved repository paths.
    /// </summary>
    public interface IBlobStore
    {
        string GetObjectPath(RhinoGitPaths paths, string objectHash);
        bool Exists(RhinoGitPaths paths, string objectHash);
        byte[] ReadPayload(RhinoGitPaths paths, string objectHash);
        void EnsureStored(RhinoGitPaths paths, RhinoGit.Models.ObjectSnapshot snapshot);
    }

    public interface IRepositoryResolver
    {
        bool TryResolve(Rhino.RhinoDoc doc, out RhinoGitPaths paths, out string errorMessage);
        RhinoGitPaths ResolveFromDocumentPath(string documentPath);
        void EnsureLayout(RhinoGitPaths paths);
        RepositoryStatus GetStatus(Rhino.RhinoDoc doc);
    }

    public interface IRhinoGitRepository
    {
        RhinoGitPaths Paths { get; }
        RepositoryStatus Status { get; }
        void Initialize();
    }

    public interface ISqliteStore
    {
        void Initialize(RhinoGitPaths paths);
        int? TryGetSchemaVersion(RhinoGitPaths paths);
        string? TryGetHeadCommitId(RhinoGitPaths paths);
        /// <summary>
        /// Defaults return up to 20 commits starting at offset 0.
        /// </summary>
        IReadOnlyList<RhinoGit.Models.CommitRecord> GetRecentCommits(RhinoGitPaths paths, int limit = 20, int offset = 0);
        RhinoGit.Models.ObjectVersionRecord? TryGetLatestObjectVersion(RhinoGitPaths paths, string persistentId);
        IReadOnlyList<RhinoGit.Models.ObjectHistoryEntry> GetObjectHistory(RhinoGitPaths paths, string persistentId, int limit = 50);
        IReadOnlyList<RhinoGit.Models.ChangeRecord> GetChangesForCommit(RhinoGitPaths paths, string commitId);
        RhinoGit.Models.ObjectVersionRecord? TryGetObjectVersion(RhinoGitPaths paths, string versionId);
        void UpsertBlob(RhinoGitPaths paths, string objectHash, string relativePath, long sizeBytes, DateTime createdUtc, string compression, int serializerVersion);
        /// <summary>
        /// There are two WriteCommit overloads. The second also accepts lineage edges, which may be
        /// null.
        /// </summary>
        void WriteCommit(RhinoGitPaths paths, RhinoGit.Models.CommitRecord commit, IReadOnlyList<RhinoGit.Models.ObjectVersionRecord> objectVersions, IReadOnlyList<RhinoGit.Models.ChangeRecord> changes);
        void WriteCommit(RhinoGitPaths paths, RhinoGit.Models.CommitRecord commit, IReadOnlyList<RhinoGit.Models.ObjectVersionRecord> objectVersions, IReadOnlyList<RhinoGit.Models.ChangeRecord> changes, IReadOnlyList<RhinoGit.Models.LineageEdge>? lineageEdges);
        IReadOnlyList<RhinoGit.Models.LineageEdge> GetLineageForChild(RhinoGitPaths paths, string childPersistentId);
        IReadOnlyList<RhinoGit.Models.LineageEdge> GetLineageForParent(RhinoGitPaths paths, string parentPersistentId);
        /// <summary>
        /// maxHops defaults to 16 and limits how far the descendant resolution may walk.
        /// </summary>
        IReadOnlyList<string> ResolveDescendantPersistentIds(RhinoGitPaths paths, string ancestorPersistentId, int maxHops = 16);
    }
}
