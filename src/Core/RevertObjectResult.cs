/*
 * Immutable outcome of reverting one object, with the resulting commit when there is one, and
 * warnings.
 */
using Rhino.Commands;
using RhinoGit.Models;
using System.Collections.Generic;

namespace RhinoGit.Core;

public sealed record RevertObjectResult(
    Result CommandResult,
    string Message,
    CommitRecord? Commit,
    IReadOnlyList<string> Warnings);
