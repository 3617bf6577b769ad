/*
 * Immutable record carrying possibly null Rhino geometry and attributes, a serializer version, and
 * warning strings.
 */
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoGit.Core;

public sealed record SnapshotRestoreResult(
    GeometryBase? Geometry,
    ObjectAttributes? Attributes,
    int SerializerVersion,
    IReadOnlyList<string> Warnings);
