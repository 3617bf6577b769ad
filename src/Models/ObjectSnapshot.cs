/*
 * Immutable captured state of one object, including a serialized payload.
 */
namespace RhinoGit.Models;

/// <summary>
/// Record equality compares Payload by array reference, not by its bytes.
/// </summary>
public sealed record ObjectSnapshot(
    string ObjectType,
    string ObjectHash,
    string GeometryHash,
    string AttributesHash,
    string BoundingBoxMin,
    string BoundingBoxMax,
    string Name,
    string LayerName,
    int SerializerVersion,
    byte[] Payload);
