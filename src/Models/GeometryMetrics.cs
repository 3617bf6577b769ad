/*
 * Immutable metrics record where only Kind is required; each other metric defaults to null when
 * not passed.
 */
namespace RhinoGit.Models;

public sealed record GeometryMetrics(
    string Kind,
    int? BrepFaceCount = null,
    int? BrepEdgeCount = null,
    double? Volume = null,
    double? Area = null,
    int? MeshVertexCount = null,
    int? MeshFaceCount = null,
    double? CurveLength = null);
