/*
 * Stores content-addressed object payloads as files and records each one's metadata through the
 * SQLite store. A 64-character hex hash, lowercased, picks a two-level fan-out path under the
 * objects directory. EnsureStored writes the payload to a uniquely named temp file and then moves
 * it into place. It upserts the blob row on every call, including when the file already exists.
 */
using System.Security.Cryptography;
using RhinoGit.Core;
using RhinoGit.Models;

namespace RhinoGit.Storage;

public sealed class BlobStore : IBlobStore
{
    private const string Compression = "none";
    private readonly IClock _clock;
    private readonly ISqliteStore _sqliteStore;

    public BlobStore(IClock clock, ISqliteStore sqliteStore)
    {
        _clock = clock;
        _sqliteStore = sqliteStore;
    }

    public string GetObjectPath(RhinoGitPaths paths, string objectHash)
    {
        if (!IsValidObjectHash(objectHash))
        {
            throw new ArgumentException("A full SHA256 object hash is required.", nameof(objectHash));
        }

        // Example: hash "AB12…" with 64 characters maps to objects/ab/12/ab12….rgobj. Lowercasing
        // makes upper- and lower-case spellings of one hash share one file.
        var normalized = objectHash.ToLowerInvariant();
        return Path.Combine(
            paths.ObjectsDirectory,
            normalized[..2],
            normalized.Substring(2, 2),
            normalized + ".rgobj");
    }

    public bool Exists(RhinoGitPaths paths, string objectHash)
        => File.Exists(GetObjectPath(paths, objectHash));

    public byte[] ReadPayload(RhinoGitPaths paths, string objectHash)
    {
        var path = GetObjectPath(paths, objectHash);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"RhinoGit blob '{objectHash}' was not found at '{path}'.", path);
        }

        return File.ReadAllBytes(path);
    }

    public void EnsureStored(RhinoGitPaths paths, ObjectSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // GetObjectPath validates the hash first, so an invalid hash throws ArgumentException
        // before any directory is created or written.
        var path = GetObjectPath(paths, snapshot.ObjectHash);
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException($"Could not determine blob directory for '{path}'."));
        Directory.CreateDirectory(paths.TemporaryDirectory);

        if (!File.Exists(path))
        {
            // The GUID suffix keeps concurrent writers of the same hash apart. FileMode.CreateNew
            // fails instead of overwriting an existing temp file.
            var tempPath = Path.Combine(paths.TemporaryDirectory, $"{snapshot.ObjectHash}.{Guid.NewGuid():N}.tmp");
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(snapshot.Payload);
                    // Flushing to disk before the move means the file only appears at its final
                    // path once its bytes are written.
                    stream.Flush(flushToDisk: true);
                }

                if (!File.Exists(path))
                {
                    File.Move(tempPath, path);
                    // Clearing the path marks the temp file as consumed, so the finally block does
                    // not try to delete the moved file.
                    tempPath = null;
                }
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another operation stored the same content-addressed object first.
            }
            finally
            {
                // This removes the temp file when the move was skipped because another writer
                // placed the object first, or when writing failed.
                if (tempPath is not null && File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        // Because the path is relative to the .rhino-vcs directory, it looks like
        // "objects/ab/12/ab12….rgobj". The length is read from the stored file, not from the
        // payload.
        var relativePath = Path.GetRelativePath(paths.RepositoryDirectory, path).Replace('\\', '/');
        var length = new FileInfo(path).Length;
        _sqliteStore.UpsertBlob(
            paths,
            snapshot.ObjectHash,
            relativePath,
            length,
            _clock.UtcNow,
            Compression,
            snapshot.SerializerVersion);
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case.
    /// </summary>
    private static bool IsValidObjectHash(string objectHash)
        => !string.IsNullOrWhiteSpace(objectHash) &&
           objectHash.Length == 64 &&
           objectHash.All(IsHexDigit);

    private static bool IsHexDigit(char value)
        => value is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
}
