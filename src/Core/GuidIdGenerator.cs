/*
 * Builds ids as the prefix, an underscore, then the 32 hex digits of a new GUID.
 */
using System;

namespace RhinoGit.Core;

public sealed class GuidIdGenerator : IIdGenerator
{
    public string NewId(string prefix) => $"{prefix}_{Guid.NewGuid():N}";
}
