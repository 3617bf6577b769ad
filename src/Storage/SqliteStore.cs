/*
 * Stores commit history in a SQLite database and reads it back: commits, per-object versions,
 * per-commit changes, lineage edges between persistent ids, blob metadata and a head pointer.
 * Every method that uses the database opens its own connection through OpenConnection and disposes
 * it before returning, so calls share only the database file. Initialize runs the schema script
 * found by LoadSchemaSql. WriteCommit inserts a commit and its rows and then moves head_commit_id,
 * all in one transaction. The read methods return null or an empty list when the database file is
 * absent. Timestamps go in as round-trip UTC strings from ToUtcString and come back through
 * ParseUtc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using RhinoGit.Models;

namespace RhinoGit.Storage
{
    /// <summary>
    /// Writes and reads commit rows.
    /// </summary>
    public sealed class SqliteStore : ISqliteStore
    {
        /// <summary>
        /// LoadSchemaSql tries this relative path, and then a bare Schema.sql, under both the
        /// application base directory and the assembly's directory before it falls back to embedded
        /// resources.
        /// </summary>
        private const string SchemaResourceRelativePath = "Storage/Schema.sql";

        /// <inheritdoc />
        public void Initialize(RhinoGitPaths paths)
        {
            // SQLite creates a missing database file but not missing folders, so the parent
            // directory is created before the first connection.
            Directory.CreateDirectory(Path.GetDirectoryName(paths.DatabasePath));
            // Every method here calls this before it opens a connection.
            NativeDependencyLoader.EnsureSqliteInitialized();

            using SqliteConnection connection = OpenConnection(paths);
            using SqliteTransaction transaction = connection.BeginTransaction();
            // If any statement in the script throws, Commit is never reached and disposing the
            // transaction rolls the whole script back, so no partial schema is left.
            ExecuteScript(connection, transaction, LoadSchemaSql());
            transaction.Commit();
        }

        /// <inheritdoc />
        public int? TryGetSchemaVersion(RhinoGitPaths paths)
        {
            // This check comes first because OpenConnection uses ReadWriteCreate and would
            // otherwise create an empty database file just to read from it.
            if (!File.Exists(paths.DatabasePath))
            {
                return null;
            }

            // A SqliteException, such as a missing repository_state table in a file that was never
            // initialized, is reported as an unknown version (null) rather than thrown.
            try
            {
                NativeDependencyLoader.EnsureSqliteInitialized();

                using SqliteConnection connection = OpenConnection(paths);
                // Read schema version from repository_state
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT value FROM repository_state WHERE key = 'schema_version' LIMIT 1;";

                // ExecuteScalar gives null when no row matches. A stored text "3" parses to 3. A
                // non-numeric value, or DBNull, whose ToString is empty, fails TryParse and yields
                // null.
                object? value = command.ExecuteScalar();
                return value != null && int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int version)
                    ? version
                    : null;
            }
            catch (SqliteException)
            {
                return null;
            }
        }

        /// <inheritdoc />
        public string TryGetHeadCommitId(RhinoGitPaths paths)
        {
            // Prefer SQLite repository_state if database exists
            if (File.Exists(paths.DatabasePath))
            {
                // Any SqliteException from this block skips to the HEAD file fallback below.
                try
                {
                    NativeDependencyLoader.EnsureSqliteInitialized();

                    using SqliteConnection connection = OpenConnection(paths);
                    using SqliteCommand command = connection.CreateCommand();
                    command.CommandText = "SELECT value FROM repository_state WHERE key = 'head_commit_id' LIMIT 1;";
                    // A missing row gives null and a NULL value gives an empty string. The
                    // whitespace check rejects both, so either one falls through to the HEAD file.
                    var value = command.ExecuteScalar()?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
                catch (SqliteException)
                {
                    // fall through to HEAD file
                }
            }

            // Fallback: read HEAD file
            if (!File.Exists(paths.HeadPath))
            {
                return null;
            }

            // Trim drops a trailing newline, so a file holding an id followed by a line break
            // returns just the id. A file holding only whitespace returns null.
            string content = File.ReadAllText(paths.HeadPath).Trim();
            return string.IsNullOrWhiteSpace(content) ? null : content;
        }

        /// <inheritdoc />
        public IReadOnlyList<CommitRecord> GetRecentCommits(RhinoGitPaths paths, int limit = 20, int offset = 0)
        {
            // A missing database yields an empty list instead of creating the file.
            if (!File.Exists(paths.DatabasePath))
            {
                return Array.Empty<CommitRecord>();
            }

            NativeDependencyLoader.EnsureSqliteInitialized();

            using SqliteConnection connection = OpenConnection(paths);
            using SqliteCommand command = connection.CreateCommand();
            // Newest first. Timestamps written by ToUtcString have a fixed width, so text order
            // matches time order. rowid DESC breaks ties, so of two commits with identical
            // timestamps the one inserted later comes first.
            command.CommandText = @"SELECT id, parent_id, timestamp_utc, command_name, message, author, doc_path, change_count
FROM commits
ORDER BY timestamp_utc DESC, rowid DESC
LIMIT $limit OFFSET $offset;";
            // limit is clamped to 1..200 (0 or -5 becomes 1, 500 becomes 200, 20 stays 20), and a
            // negative offset becomes 0.
            command.Parameters.AddWithValue("$limit", Math.Max(1, Math.Min(limit, 200)));
            command.Parameters.AddWithValue("$offset", Math.Max(0, offset));

            List<CommitRecord> commits = new();
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The ordinals follow the SELECT list. id, timestamp_utc and change_count are read
                // without null checks, so those columns must hold values.
                commits.Add(new CommitRecord(
                    reader.GetString(0),
                    reader.IsDBNull(1) ? null : reader.GetString(1),
                    ParseUtc(reader.GetString(2)),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.GetInt32(7)));
            }

            return commits;
        }

        /// <inheritdoc />
        public ObjectVersionRecord TryGetLatestObjectVersion(RhinoGitPaths paths, string persistentId)
        {
            // Validation runs before the file check, so a blank id throws even when no database
            // exists.
            ThrowIfNullOrWhiteSpace(persistentId, nameof(persistentId));

            if (!File.Exists(paths.DatabasePath))
            {
                return null;
            }

            NativeDependencyLoader.EnsureSqliteInitialized();

            using SqliteConnection connection = OpenConnection(paths);
            using SqliteCommand command = connection.CreateCommand();
            // The join lets rows be ordered by their commit's timestamp. rowid DESC picks the
            // later-inserted version when timestamps tie, and LIMIT 1 keeps only the newest. The
            // column order must match the ordinals in ReadObjectVersion, which TryGetObjectVersion
            // also relies on.
            command.CommandText = @"SELECT
  ov.id,
  ov.persistent_id,
  ov.rhino_guid,
  ov.commit_id,
  ov.object_hash,
  ov.geometry_hash,
  ov.attributes_hash,
  ov.change_type,
  ov.previous_version_id,
  ov.bbox_min,
  ov.bbox_max,
  ov.object_type,
  ov.layer_name,
  ov.name,
  ov.is_tombstone
FROM object_versions ov
JOIN commits c ON c.id = ov.commit_id
WHERE ov.persistent_id = $persistentId
ORDER BY c.timestamp_utc DESC, ov.rowid DESC
LIMIT 1;";
            command.Parameters.AddWithValue("$persistentId", persistentId);

            using SqliteDataReader reader = command.ExecuteReader();
            // When no version exists for the id, the result is null.
            return reader.Read() ? ReadObjectVersion(reader) : null;
        }

        /// <inheritdoc />
        public IReadOnlyList<ObjectHistoryEntry> GetObjectHistory(
            RhinoGitPaths paths,
            string persistentId,
            int limit = 50)
        {
            ThrowIfNullOrWhiteSpace(persistentId, nameof(persistentId));

            if (!File.Exists(paths.DatabasePath))
            {
                return Array.Empty<ObjectHistoryEntry>();
            }

            NativeDependencyLoader.EnsureSqliteInitialized();

            using SqliteConnection connection = OpenConnection(paths);
            using SqliteCommand command = connection.CreateCommand();
            // This column list differs from ReadObjectVersion's. It adds the commit timestamp and
            // command name and leaves out rhino_guid and previous_version_id, so the entries are
            // built inline below.
            command.CommandText = @"SELECT
  ov.id,
  ov.persistent_id,
  ov.commit_id,
  c.timestamp_utc,
  c.command_name,
  ov.change_type,
  ov.object_hash,
  ov.geometry_hash,
  ov.attributes_hash,
  ov.bbox_min,
  ov.bbox_max,
  ov.object_type,
  ov.layer_name,
  ov.name,
  ov.is_tombstone
FROM object_versions ov
JOIN commits c ON c.id = ov.commit_id
WHERE ov.persistent_id = $persistentId
ORDER BY c.timestamp_utc DESC, ov.rowid DESC
LIMIT $limit;";
            command.Parameters.AddWithValue("$persistentId", persistentId);
            // limit is clamped to 1..500: 0 becomes 1 and 1000 becomes 500.
            command.Parameters.AddWithValue("$limit", Math.Max(1, Math.Min(limit, 500)));

            List<ObjectHistoryEntry> entries = new();
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Ordinals 0, 1, 2, 3 and 5 are read without null checks, so those columns must
                // hold values. is_tombstone is read as an integer, and any non-zero value counts
                // as true, matching the 1/0 written by InsertObjectVersion.
                entries.Add(new ObjectHistoryEntry(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    ParseUtc(reader.GetString(3)),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.IsDBNull(8) ? null : reader.GetString(8),
                    reader.IsDBNull(9) ? null : reader.GetString(9),
                    reader.IsDBNull(10) ? null : reader.GetString(10),
                    reader.IsDBNull(11) ? null : reader.GetString(11),
                    reader.IsDBNull(12) ? null : reader.GetString(12),
                    reader.IsDBNull(13) ? null : reader.GetString(13),
                    reader.GetInt64(14) != 0));
            }

            return entries;
        }

        /// <inheritdoc />
        public IReadOnlyList<ChangeRecord> GetChangesForCommit(RhinoGitPaths paths, string commitId)
        {
            ThrowIfNullOrWhiteSpace(commitId, nameof(commitId));

            if (!File.Exists(paths.DatabasePath))
            {
                return Array.Empty<ChangeRecord>();
            }

            NativeDependencyLoader.EnsureSqliteInitialized();

            using SqliteConnection connection = OpenConnection(paths);
            using SqliteCommand command = connection.CreateCommand();
            // Ordering by rowid returns the changes in insertion order, which for WriteCommit is
            // the order of its changes list.
            command.CommandText = @"SELECT id, commit_id, persistent_id, rhino_guid, change_type, before_version_id, after_version_id, summary
FROM changes
WHERE commit_id = $commitId
ORDER BY rowid;";
            command.Parameters.AddWithValue("$commitId", commitId);

            List<ChangeRecord> changes = new();
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // id, commit_id, persistent_id and change_type are read without null checks. The
                // remaining columns may be NULL.
                changes.Add(new ChangeRecord(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetString(7)));
            }

            return changes;
        }

        /// <inheritdoc />
        public ObjectVersionRecord TryGetObjectVersion(RhinoGitPaths paths, string versionId)
        {
            ThrowIfNullOrWhiteSpace(versionId, nameof(versionId));

            if (!File.Exists(paths.DatabasePath))
            {
                return null;
            }

            NativeDependencyLoader.EnsureSqliteInitialized();

            using SqliteConnection connection = OpenConnection(paths);
            using SqliteCommand command = connection.CreateCommand();
            // The lookup is by version id alone and needs no join. The column order matches
            // TryGetLatestObjectVersion so that ReadObjectVersion can read either result.
            command.CommandText = @"SELECT
  ov.id,
  ov.persistent_id,
  ov.rhino_guid,
  ov.commit_id,
  ov.object_hash,
  ov.geometry_hash,
  ov.attributes_hash,
  ov.change_type,
  ov.previous_version_id,
  ov.bbox_min,
  ov.bbox_max,
  ov.object_type,
  ov.layer_name,
  ov.name,
  ov.is_tombstone
FROM object_versions ov
WHERE ov.id = $versionId
LIMIT 1;";
            command.Parameters.AddWithValue("$versionId", versionId);

            using SqliteDataReader reader = command.ExecuteReader();
            return reader.Read() ? ReadObjectVersion(reader) : null;
        }

        /// <inheritdoc />
        public void UpsertBlob(
            RhinoGitPaths paths,
            string objectHash,
            string relativePath,
            long sizeBytes,
            DateTime createdUtc,
            string compression,
            int serializerVersion)
        {
            // Three string arguments are validated before any database work happens.
            ThrowIfNullOrWhiteSpace(objectHash, nameof(objectHash));
            ThrowIfNullOrWhiteSpace(relativePath, nameof(relativePath));
            ThrowIfNullOrWhiteSpace(compression, nameof(compression));

            // Unlike the read methods, this does not check for the database file. It relies on
            // Initialize having created the blobs table.
            NativeDependencyLoader.EnsureSqliteInitialized();

            using SqliteConnection connection = OpenConnection(paths);
            using SqliteCommand command = connection.CreateCommand();
            // A repeated object_hash updates path, size, compression and serializer version but
            // keeps the created_utc of the first insert. Calling this twice for the same hash
            // therefore leaves one row carrying the first timestamp and the second call's other
            // values.
            command.CommandText = @"INSERT INTO blobs(object_hash, path, size_bytes, created_utc, compression, serializer_version)
VALUES ($objectHash, $path, $sizeBytes, $createdUtc, $compression, $serializerVersion)
ON CONFLICT(object_hash) DO UPDATE SET
  path = excluded.path,
  size_bytes = excluded.size_bytes,
  compression = excluded.compression,
  serializer_version = excluded.serializer_version;";
            command.Parameters.AddWithValue("$objectHash", objectHash);
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$sizeBytes", sizeBytes);
            // Stored as the same round-trip UTC text as every other timestamp here.
            command.Parameters.AddWithValue("$createdUtc", ToUtcString(createdUtc));
            command.Parameters.AddWithValue("$compression", compression);
            command.Parameters.AddWithValue("$serializerVersion", serializerVersion);

            _ = command.ExecuteNonQuery();
        }

        /// <inheritdoc />
        public void WriteCommit(
            RhinoGitPaths paths,
            CommitRecord commit,
            IReadOnlyList<ObjectVersionRecord> objectVersions,
            IReadOnlyList<ChangeRecord> changes)
        {
            // This overload writes the commit with no lineage edges.
            WriteCommit(paths, commit, objectVersions, changes, Array.Empty<LineageEdge>());
        }

        /// <inheritdoc />
        public void WriteCommit(
            RhinoGitPaths paths,
            CommitRecord commit,
            IReadOnlyList<ObjectVersionRecord> objectVersions,
            IReadOnlyList<ChangeRecord> changes,
            IReadOnlyList<LineageEdge> lineageEdges)
        {
            // All arguments are checked before a connection or transaction is opened, so a null
            // argument leaves the database untouched.
            ArgumentNullException.ThrowIfNull(commit, nameof(commit));
            ArgumentNullException.ThrowIfNull(objectVersions, nameof(objectVersions));
            ArgumentNullException.ThrowIfNull(changes, nameof(changes));
            ArgumentNullException.ThrowIfNull(lineageEdges, nameof(lineageEdges));

            NativeDependencyLoader.EnsureSqliteInitialized();

            using SqliteConnection connection = OpenConnection(paths);
            using SqliteTransaction transaction = connection.BeginTransaction();

            // The commit row is inserted first, so the rows after it that carry its id follow the
            // row they name.
            InsertCommit(connection, transaction, commit);

            foreach (ObjectVersionRecord objectVersion in objectVersions)
            {
                InsertObjectVersion(connection, transaction, objectVersion);
            }

            foreach (ChangeRecord change in changes)
            {
                InsertChange(connection, transaction, change);
            }

            foreach (LineageEdge edge in lineageEdges)
            {
                InsertLineageEdge(connection, transaction, edge);
            }

            // Head moves inside the same transaction, so it never names a commit whose rows were
            // rolled back.
            UpdateRepositoryHead(connection, transaction, commit.Id);

            // An exception in any insert above skips this Commit. Disposing the transaction then
            // rolls back the commit, its versions, changes, edges and the head update together.
            transaction.Commit();
        }

        /// <inheritdoc />
        public IReadOnlyList<LineageEdge> GetLineageForChild(RhinoGitPaths paths, string childPersistentId)
        {
            return ReadLineageEdges(paths, childPersistentId, "child_pid");
        }

        /// <inheritdoc />
        public IReadOnlyList<LineageEdge> GetLineageForParent(RhinoGitPaths paths, string parentPersistentId)
        {
            return ReadLineageEdges(paths, parentPersistentId, "parent_pid");
        }

        /// <inheritdoc />
        public IReadOnlyList<string> ResolveDescendantPersistentIds(RhinoGitPaths paths, string ancestorPersistentId, int maxHops = 16)
        {
            // A blank ancestor id throws. A missing database returns an empty list.
            ThrowIfNullOrWhiteSpace(ancestorPersistentId, nameof(ancestorPersistentId));
            if (!File.Exists(paths.DatabasePath))
            {
                return Array.Empty<string>();
            }

            NativeDependencyLoader.EnsureSqliteInitialized();

            using SqliteConnection connection = OpenConnection(paths);
            // Seeding seen with the ancestor keeps it out of the result even if a cycle leads back
            // to it. Ordinal comparison treats ids that differ only in case as distinct.
            HashSet<string> seen = new(StringComparer.Ordinal) { ancestorPersistentId };
            List<string> descendants = new();
            // A breadth-first queue of (id, depth) pairs returns nearer descendants before farther
            // ones.
            Queue<(string Pid, int Depth)> queue = new();
            queue.Enqueue((ancestorPersistentId, 0));

            while (queue.Count > 0)
            {
                (string pid, int depth) = queue.Dequeue();
                // Nodes at depth maxHops are not expanded. With maxHops = 2, children (depth 1)
                // and grandchildren (depth 2) are returned but great-grandchildren are not. With
                // maxHops = 0 the result is empty.
                if (depth >= maxHops)
                {
                    continue;
                }

                using SqliteCommand command = connection.CreateCommand();
                // Each dequeued id runs one query on the shared connection. DISTINCT collapses
                // repeated edges to the same child, and ORDER BY child_pid keeps the order among
                // siblings stable.
                command.CommandText = @"SELECT DISTINCT child_pid
FROM object_lineage
WHERE parent_pid = $pid
ORDER BY child_pid;";
                command.Parameters.AddWithValue("$pid", pid);

                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string childPid = reader.GetString(0);
                    // Add returns false for an id already found, so each descendant appears once,
                    // at its first and shortest depth, and cycles end.
                    if (seen.Add(childPid))
                    {
                        descendants.Add(childPid);
                        queue.Enqueue((childPid, depth + 1));
                    }
                }
            }

            return descendants;
        }

        /// <summary>
        /// This is shared by the child and parent lookups. queryBy is placed into the SQL text as
        /// the column to filter on rather than being bound, so it must be a column name; the two
        /// callers pass child_pid or parent_pid.
        /// </summary>
        private static IReadOnlyList<LineageEdge> ReadLineageEdges(
            RhinoGitPaths paths,
            string pid,
            string queryBy)
        {
            ThrowIfNullOrWhiteSpace(pid, nameof(pid));

            if (!File.Exists(paths.DatabasePath))
            {
                return Array.Empty<LineageEdge>();
            }

            NativeDependencyLoader.EnsureSqliteInitialized();

            using SqliteConnection connection = OpenConnection(paths);
            using SqliteCommand command = connection.CreateCommand();
            // Edges come back oldest first, and rowid orders edges that share a created_utc.
            command.CommandText = $@"SELECT child_pid, parent_pid, relationship, command_name, commit_id, created_utc
FROM object_lineage
WHERE {queryBy} = $pid
ORDER BY created_utc, rowid;";
            command.Parameters.AddWithValue("$pid", pid);

            List<LineageEdge> edges = new();
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The relationship text is converted back with FromWireString, the counterpart of
                // the ToWireString used in InsertLineageEdge.
                edges.Add(new LineageEdge(
                    reader.GetString(0),
                    reader.GetString(1),
                    LineageRelationshipExtensions.FromWireString(reader.GetString(2)),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.GetString(4),
                    ParseUtc(reader.GetString(5))));
            }

            return edges;
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it. ReadWriteCreate
        /// creates the file if it is missing.
        /// </summary>
        private static SqliteConnection OpenConnection(RhinoGitPaths paths)
        {
            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = paths.DatabasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Default,
            };

            SqliteConnection connection = new(builder.ToString());
            connection.Open();

            using SqliteCommand pragma = connection.CreateCommand();
            // SQLite enables foreign key enforcement per connection and leaves it off by default,
            // so it is switched on for every new connection.
            pragma.CommandText = "PRAGMA foreign_keys = ON;";
            _ = pragma.ExecuteNonQuery();

            return connection;
        }

        private static void ExecuteScript(SqliteConnection connection, SqliteTransaction transaction, string script)
        {
            using SqliteCommand command = connection.CreateCommand();
            // While the connection has a pending transaction, Microsoft.Data.Sqlite rejects
            // commands not bound to it, so every command inside a transaction sets Transaction.
            command.Transaction = transaction;
            command.CommandText = script;
            _ = command.ExecuteNonQuery();
        }

        /// <summary>
        /// A plain INSERT, unlike the lineage insert, so any constraint failure throws and
        /// WriteCommit's transaction rolls back.
        /// </summary>
        private static void InsertCommit(SqliteConnection connection, SqliteTransaction transaction, CommitRecord commit)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO commits(id, parent_id, timestamp_utc, command_name, message, author, doc_path, change_count)
VALUES ($id, $parentId, $timestampUtc, $commandName, $message, $author, $docPath, $changeCount);";
            command.Parameters.AddWithValue("$id", commit.Id);
            // A C# null is not accepted as a parameter value, so DBNull.Value is passed to store
            // SQL NULL for optional fields.
            command.Parameters.AddWithValue("$parentId", (object)commit.ParentId ?? DBNull.Value);
            // The commit's timestamp is normalized to UTC text, which GetRecentCommits orders on.
            command.Parameters.AddWithValue("$timestampUtc", ToUtcString(commit.TimestampUtc));
            command.Parameters.AddWithValue("$commandName", (object)commit.CommandName ?? DBNull.Value);
            command.Parameters.AddWithValue("$message", (object)commit.Message ?? DBNull.Value);
            command.Parameters.AddWithValue("$author", (object)commit.Author ?? DBNull.Value);
            command.Parameters.AddWithValue("$docPath", (object)commit.DocumentPath ?? DBNull.Value);
            command.Parameters.AddWithValue("$changeCount", commit.ChangeCount);
            command.ExecuteNonQuery();
        }

        private static void InsertObjectVersion(SqliteConnection connection, SqliteTransaction transaction, ObjectVersionRecord objectVersion)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO object_versions(
  id,
  persistent_id,
  rhino_guid,
  commit_id,
  object_hash,
  geometry_hash,
  attributes_hash,
  change_type,
  previous_version_id,
  bbox_min,
  bbox_max,
  object_type,
  layer_name,
  name,
  is_tombstone)
VALUES (
  $id,
  $persistentId,
  $rhinoGuid,
  $commitId,
  $objectHash,
  $geometryHash,
  $attributesHash,
  $changeType,
  $previousVersionId,
  $bboxMin,
  $bboxMax,
  $objectType,
  $layerName,
  $name,
  $isTombstone);";
            // The parameter names match the VALUES list. Optional strings become NULL through the
            // same DBNull pattern.
            command.Parameters.AddWithValue("$id", objectVersion.Id);
            command.Parameters.AddWithValue("$persistentId", objectVersion.PersistentId);
            command.Parameters.AddWithValue("$rhinoGuid", (object)objectVersion.RhinoGuid ?? DBNull.Value);
            command.Parameters.AddWithValue("$commitId", objectVersion.CommitId);
            command.Parameters.AddWithValue("$objectHash", (object)objectVersion.ObjectHash ?? DBNull.Value);
            command.Parameters.AddWithValue("$geometryHash", (object)objectVersion.GeometryHash ?? DBNull.Value);
            command.Parameters.AddWithValue("$attributesHash", (object)objectVersion.AttributesHash ?? DBNull.Value);
            command.Parameters.AddWithValue("$changeType", objectVersion.ChangeType);
            command.Parameters.AddWithValue("$previousVersionId", (object)objectVersion.PreviousVersionId ?? DBNull.Value);
            command.Parameters.AddWithValue("$bboxMin", (object)objectVersion.BoundingBoxMin ?? DBNull.Value);
            command.Parameters.AddWithValue("$bboxMax", (object)objectVersion.BoundingBoxMax ?? DBNull.Value);
            command.Parameters.AddWithValue("$objectType", (object)objectVersion.ObjectType ?? DBNull.Value);
            command.Parameters.AddWithValue("$layerName", (object)objectVersion.LayerName ?? DBNull.Value);
            command.Parameters.AddWithValue("$name", (object)objectVersion.Name ?? DBNull.Value);
            // The boolean is stored as 1 or 0. The readers turn any non-zero value back into true.
            command.Parameters.AddWithValue("$isTombstone", objectVersion.IsTombstone ? 1 : 0);
            _ = command.ExecuteNonQuery();
        }

        private static void InsertChange(SqliteConnection connection, SqliteTransaction transaction, ChangeRecord change)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO changes(id, commit_id, persistent_id, rhino_guid, change_type, before_version_id, after_version_id, summary)
VALUES ($id, $commitId, $persistentId, $rhinoGuid, $changeType, $beforeVersionId, $afterVersionId, $summary);";
            // The change rows keep the order in which WriteCommit passes them, which
            // GetChangesForCommit reproduces through rowid.
            command.Parameters.AddWithValue("$id", change.Id);
            command.Parameters.AddWithValue("$commitId", change.CommitId);
            command.Parameters.AddWithValue("$persistentId", change.PersistentId);
            command.Parameters.AddWithValue("$rhinoGuid", (object)change.RhinoGuid ?? DBNull.Value);
            command.Parameters.AddWithValue("$changeType", change.ChangeType);
            command.Parameters.AddWithValue("$beforeVersionId", (object)change.BeforeVersionId ?? DBNull.Value);
            command.Parameters.AddWithValue("$afterVersionId", (object)change.AfterVersionId ?? DBNull.Value);
            command.Parameters.AddWithValue("$summary", (object)change.Summary ?? DBNull.Value);
            command.ExecuteNonQuery();
        }

        private static void InsertLineageEdge(SqliteConnection connection, SqliteTransaction transaction, LineageEdge edge)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // OR IGNORE skips an edge that violates a uniqueness or other constraint instead of
            // failing the whole commit.
            command.CommandText = @"INSERT OR IGNORE INTO object_lineage(child_pid, parent_pid, relationship, command_name, commit_id, created_utc)
VALUES ($childPid, $parentPid, $relationship, $commandName, $commitId, $createdUtc);";
            command.Parameters.AddWithValue("$childPid", edge.ChildPersistentId);
            command.Parameters.AddWithValue("$parentPid", edge.ParentPersistentId);
            // The enum is stored as its wire string rather than a number and is read back through
            // FromWireString.
            command.Parameters.AddWithValue("$relationship", edge.Relationship.ToWireString());
            command.Parameters.AddWithValue("$commandName", (object)edge.CommandName ?? DBNull.Value);
            command.Parameters.AddWithValue("$commitId", edge.CommitId);
            command.Parameters.AddWithValue("$createdUtc", ToUtcString(edge.CreatedUtc));
            command.ExecuteNonQuery();
        }

        private static void UpdateRepositoryHead(SqliteConnection connection, SqliteTransaction transaction, string commitId)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // The upsert on key keeps one head_commit_id row: the first commit inserts it and
            // later commits overwrite the value. TryGetHeadCommitId reads this row before trying
            // the HEAD file.
            command.CommandText = @"INSERT INTO repository_state(key, value)
VALUES ('head_commit_id', $commitId)
ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
            command.Parameters.AddWithValue("$commitId", commitId);
            command.ExecuteNonQuery();
        }

        private static string LoadSchemaSql()
        {
            // The assembly's own directory can differ from AppContext.BaseDirectory when the
            // assembly is loaded by a host, so both are searched.
            string executableDirectory = Path.GetDirectoryName(typeof(SqliteStore).Assembly.Location);
            // The first candidate that exists wins, in this order. Entries are null when the
            // assembly directory is unknown.
            string[] packagedPaths =
            {
                Path.Combine(AppContext.BaseDirectory, SchemaResourceRelativePath),
                Path.Combine(AppContext.BaseDirectory, "Schema.sql"),
                executableDirectory is null ? null : Path.Combine(executableDirectory, SchemaResourceRelativePath),
                executableDirectory is null ? null : Path.Combine(executableDirectory, "Schema.sql"),
            };

            // Null or blank candidates are filtered out before File.Exists is called.
            foreach (string candidate in packagedPaths.Where(path => !string.IsNullOrWhiteSpace(path)))
            {
                if (File.Exists(candidate))
                {
                    return File.ReadAllText(candidate);
                }
            }

            System.Reflection.Assembly assembly = typeof(SqliteStore).Assembly;
            // An exact resource name is preferred. Otherwise the first resource whose name ends in
            // Schema.sql is used.
            string resourceName =
                assembly.GetManifestResourceNames().FirstOrDefault(name =>
                    string.Equals(name, "RhinoGit.Storage.Schema.sql", StringComparison.Ordinal))
                ?? assembly.GetManifestResourceNames().FirstOrDefault(name =>
                    name.EndsWith("Schema.sql", StringComparison.Ordinal));

            if (resourceName is not null)
            {
                using Stream stream = assembly.GetManifestResourceStream(resourceName);
                if (stream is not null)
                {
                    using StreamReader reader = new(stream);
                    return reader.ReadToEnd();
                }
            }

            // Reached only when no file and no readable embedded resource was found, so Initialize
            // fails before any connection is opened.
            throw new FileNotFoundException(
                "Could not locate RhinoGit Storage/Schema.sql in the plugin output directory or embedded resources.");
        }

        private static DateTime ParseUtc(string value)
        {
            // A text with an explicit offset is shifted to UTC, and one without an offset is taken
            // as UTC, so the result always has Kind Utc when parsing succeeds.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime timestampUtc))
            {
                // Unparseable text becomes DateTime.MinValue instead of throwing, so a single bad
                // row does not abort a whole listing.
                return DateTime.MinValue;
            }

            return timestampUtc;
        }

        private static void ThrowIfNullOrWhiteSpace(string value, string paramName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", paramName);
            }
        }

        private static string ToUtcString(DateTime value)
        {
            // ToUniversalTime treats Unspecified values as local time. The "O" format gives
            // fixed-width text ending in Z, so text comparison in ORDER BY follows time order.
            return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The ordinals 0 through 14 assume the column order shared by TryGetLatestObjectVersion
        /// and TryGetObjectVersion. id, persistent_id, commit_id and change_type must be non-null.
        /// </summary>
        private static ObjectVersionRecord ReadObjectVersion(SqliteDataReader reader)
        {
            return new ObjectVersionRecord(
                reader.GetString(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11),
                reader.IsDBNull(12) ? null : reader.GetString(12),
                reader.IsDBNull(13) ? null : reader.GetString(13),
                reader.GetInt64(14) != 0);
        }
    }
}
