/*
 * Immutable outcome of reverting a commit, with reverted and skipped counts plus detail lines.
 */
using Rhino.Commands;
using System.Collections.Generic;

namespace RhinoGit.Core;

public sealed record RevertCommitResult(
    Result CommandResult,
    string Message,
    int RevertedCount,
    int SkippedCount,
    IReadOnlyList<string> Details);
