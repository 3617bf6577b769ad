/*
 * Makes the native e_sqlite3 library loadable before SQLitePCLRaw is initialized, once per
 * process. It collects probe directories from the application base and the assembly locations and
 * prepends each one to PATH. It then tries candidate DLL paths in order until one loads. Load
 * failures are swallowed, and Batteries_V2.Init runs whether or not any candidate loaded.
 * Double-checked locking around a static flag keeps the work to a single successful run.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using SQLitePCL;

namespace RhinoGit.Storage;

internal static class NativeDependencyLoader
{
    private static readonly object Gate = new();
    /// <summary>
    /// This is set only after Init returns, so if Init throws, a later call tries the whole
    /// sequence again.
    /// </summary>
    private static bool _sqliteInitialized;

    public static void EnsureSqliteInitialized()
    {
        // This is an unlocked fast path. The re-check inside the lock stops two threads that both
        // passed it from initializing twice.
        if (_sqliteInitialized)
        {
            return;
        }

        lock (Gate)
        {
            if (_sqliteInitialized)
            {
                return;
            }

            // Preloading by full path comes before Init, so the bundle's own lookup can find a
            // library that is already loaded.
            TryLoadNativeSqlite();
            Batteries_V2.Init();
            _sqliteInitialized = true;
        }
    }

    private static void TryLoadNativeSqlite()
    {
        // Directories go on PATH before any load attempt, so native dependencies resolved through
        // the OS search path can be found.
        var probeDirectories = GetProbeDirectories();
        foreach (var directory in probeDirectories)
        {
            AddDirectoryToPath(directory);
        }

        // Candidates are produced lazily, so after the first successful load, later directories
        // are never scanned recursively.
        foreach (var nativeDllPath in GetNativeSqliteCandidates(probeDirectories))
        {
            try
            {
                NativeLibrary.Load(nativeDllPath);
                AddDirectoryToPath(Path.GetDirectoryName(nativeDllPath));
                return;
            }
            catch
            {
                // Later candidates may match a different assembly architecture. SQLitePCLRaw reports the final failure.
            }
        }
    }

    private static IReadOnlyList<string> GetProbeDirectories()
    {
        var directories = new List<string>();
        AddIfExists(directories, AppContext.BaseDirectory);
        AddIfExists(directories, Path.GetDirectoryName(typeof(NativeDependencyLoader).Assembly.Location));
        AddIfExists(directories, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        // The assembly location and the base directory are often the same. Case-insensitive
        // Distinct keeps a single entry for them.
        return directories.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IEnumerable<string> GetNativeSqliteCandidates(IEnumerable<string> baseDirectories)
    {
        foreach (var directory in baseDirectories)
        {
            var sameDirectory = Path.Combine(directory, "e_sqlite3.dll");
            if (File.Exists(sameDirectory))
            {
                yield return sameDirectory;
            }

            var runtimeDirectory = Path.Combine(directory, "runtimes", "win-x64", "native", "e_sqlite3.dll");
            if (File.Exists(runtimeDirectory))
            {
                yield return runtimeDirectory;
            }

            IEnumerable<string> discovered;
            try
            {
                // Take(20) caps the recursive scan for each directory. ToList forces the scan to
                // run inside the try, so access errors give an empty list. A DLL already yielded
                // above can be yielded again here.
                discovered = Directory.EnumerateFiles(directory, "e_sqlite3.dll", SearchOption.AllDirectories).Take(20).ToList();
            }
            catch
            {
                discovered = Array.Empty<string>();
            }

            foreach (var path in discovered)
            {
                yield return path;
            }
        }
    }

    private static void AddDirectoryToPath(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return;
        }

        var currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Entries are compared as full paths, ignoring case, so a directory already on PATH is not
        // added a second time.
        if (currentPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Any(entry =>
                string.Equals(Path.GetFullPath(entry), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Prepending gives the directory precedence over existing entries. The change affects the
        // whole process environment.
        Environment.SetEnvironmentVariable("PATH", directory + Path.PathSeparator + currentPath);
    }

    private static void AddIfExists(ICollection<string> directories, string? directory)
    {
        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
        {
            directories.Add(directory);
        }
    }
}
