/*
 * Turns a Rhino object into a versioned JSON snapshot with SHA-256 hashes of its geometry and
 * normalized attributes, and turns such a snapshot back into geometry plus attributes matched
 * against a live document. CreateSnapshot serializes geometry through whichever public ToJSON
 * overload reflection finds, flattens the attributes into strings and indices, and hashes each
 * part separately. RestoreSnapshot reverses this: it rebuilds geometry with CommonObject.FromJSON,
 * starts from caller-supplied base attributes and overlays the stored values, keeping the live
 * value and adding a warning when a stored layer, material or linetype no longer resolves.
 * TryComputeGeometryMetrics reads a stored payload into counts, lengths, areas and volumes without
 * throwing on malformed data. Layer and table lookups go through reflection helpers that try
 * several method names and signatures in turn, and the only shared state is the static serializer
 * options.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using RhinoGit.Models;

namespace RhinoGit.Core;

public sealed class SnapshotService : ISnapshotService
{
    /// <summary>
    /// Written into every payload and mixed into the combined snapshot hash, so changing it changes
    /// every snapshotHash even when geometry and attributes are identical.
    /// </summary>
    private const int SerializerVersion = 1;

    /// <summary>
    /// Used for both writing and reading; null-valued properties are omitted on write. The
    /// attributes hash is taken over this exact serialization, so changing these options changes
    /// attributesHash for unchanged objects.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    public ObjectSnapshot CreateSnapshot(RhinoDoc doc, RhinoObject rhinoObject)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(rhinoObject);

        // An object without geometry is rejected before any hashing or serialization is attempted.
        var geometry = rhinoObject.Geometry
            ?? throw new InvalidOperationException($"Rhino object {rhinoObject.Id} has no Geometry payload.");

        var geometryJson = SerializeGeometry(geometry);
        // The geometry hash covers the UTF-8 bytes of the RhinoCommon JSON text, so it is exactly
        // as stable as that text is for the same geometry.
        var geometryHash = ComputeSha256Hex(System.Text.Encoding.UTF8.GetBytes(geometryJson));

        // The same normalized record is hashed here and stored in the payload, so the stored
        // attributes are always the ones the hash was taken over.
        var normalizedAttributes = BuildNormalizedAttributes(doc, rhinoObject.Attributes);
        var attributesJson = JsonSerializer.Serialize(normalizedAttributes, JsonOptions);
        var attributesHash = ComputeSha256Hex(System.Text.Encoding.UTF8.GetBytes(attributesJson));

        var boundingBox = geometry.GetBoundingBox(accurate: true);
        // When the box is invalid both corners become null and, because of WhenWritingNull, are
        // left out of the payload JSON.
        var boundingBoxMin = boundingBox.IsValid ? FormatPoint3d(boundingBox.Min) : null;
        var boundingBoxMax = boundingBox.IsValid ? FormatPoint3d(boundingBox.Max) : null;

        // Layer lookup runs again here, in addition to the one inside BuildNormalizedAttributes,
        // to fill the metadata and the display name.
        var layerMetadata = ResolveLayerMetadata(doc, rhinoObject.Attributes);

        var objectType = rhinoObject.ObjectType.ToString();
        var name = NullIfWhiteSpace(rhinoObject.Attributes.Name);

        var snapshotPayload = new SnapshotPayload(
            SerializerVersion,
            "rhino-json-v1",
            objectType,
            geometryJson,
            normalizedAttributes,
            new SnapshotMetadata(
                name,
                layerMetadata.Name,
                layerMetadata.FullPath,
                boundingBoxMin,
                boundingBoxMax));

        // The payload bytes are not what gets hashed; the snapshot hash is over a string such as
        // "1:<geometry hex>:<attributes hex>", so metadata such as the bounding box or object type
        // does not feed it.
        var snapshotBytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshotPayload, JsonOptions));
        var snapshotHash = ComputeSha256Hex(System.Text.Encoding.UTF8.GetBytes($"{SerializerVersion}:{geometryHash}:{attributesHash}"));

        return new ObjectSnapshot(
            objectType,
            snapshotHash,
            geometryHash,
            attributesHash,
            boundingBoxMin,
            boundingBoxMax,
            name,
            layerMetadata.DisplayName,
            SerializerVersion,
            snapshotBytes);
    }

    /// <summary>
    /// Does not add anything to the document; it returns the rebuilt geometry, the overlaid
    /// attributes and any lookup warnings, and throws InvalidOperationException for an empty,
    /// null-JSON or geometry-less payload.
    /// </summary>
    public SnapshotRestoreResult RestoreSnapshot(RhinoDoc doc, byte[] payload, ObjectAttributes baseAttributes)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(baseAttributes);

        if (payload.Length == 0)
        {
            throw new InvalidOperationException("RhinoGit snapshot payload is empty.");
        }

        // Deserialize returns null when the JSON is the literal null, which is turned into an
        // explicit error here.
        var snapshotPayload = JsonSerializer.Deserialize<SnapshotPayload>(payload, JsonOptions)
            ?? throw new InvalidOperationException("RhinoGit snapshot payload could not be deserialized.");

        if (string.IsNullOrWhiteSpace(snapshotPayload.GeometryJson))
        {
            throw new InvalidOperationException("RhinoGit snapshot payload does not contain geometry JSON.");
        }

        // Geometry is rebuilt first, so a payload whose geometry cannot be read never gets as far
        // as attribute restoration.
        var geometry = DeserializeGeometry(snapshotPayload.GeometryJson);
        // Collects messages for stored layer, material or linetype references that could not be
        // matched; restoration still succeeds with the live values in those cases.
        var warnings = new List<string>();
        var attributes = RestoreAttributes(doc, baseAttributes, snapshotPayload.Attributes, warnings);
        return new SnapshotRestoreResult(geometry, attributes, snapshotPayload.SerializerVersion, warnings);
    }

    /// <summary>
    /// Returns false for null or empty input, a payload without geometry JSON, or JSON,
    /// InvalidOperation and NotSupported exceptions; metrics stays null whenever false is returned.
    /// Other exception types propagate to the caller.
    /// </summary>
    public bool TryComputeGeometryMetrics(byte[] snapshotPayload, out GeometryMetrics? metrics)
    {
        metrics = null;
        if (snapshotPayload is null || snapshotPayload.Length == 0)
        {
            return false;
        }

        try
        {
            var snapshot = JsonSerializer.Deserialize<SnapshotPayload>(snapshotPayload, JsonOptions);
            if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.GeometryJson))
            {
                return false;
            }

            var geometry = DeserializeGeometry(snapshot.GeometryJson);
            metrics = BuildGeometryMetrics(geometry);
            return metrics is not null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Type tests run in a fixed order and the first match wins; any exception while measuring
    /// yields null, which the caller reports as false. Unrecognised geometry still gets a record
    /// whose Kind is its runtime type name.
    /// </summary>
    private static GeometryMetrics? BuildGeometryMetrics(GeometryBase geometry)
    {
        try
        {
            if (geometry is Brep brep)
            {
                return BuildBrepMetrics(brep);
            }
            if (geometry is Mesh mesh)
            {
                return new GeometryMetrics(
                    Kind: "Mesh",
                    BrepFaceCount: null,
                    BrepEdgeCount: null,
                    Volume: null,
                    Area: null,
                    MeshVertexCount: mesh.Vertices.Count,
                    MeshFaceCount: mesh.Faces.Count,
                    CurveLength: null);
            }
            if (geometry is Curve curve)
            {
                return new GeometryMetrics(
                    Kind: "Curve",
                    BrepFaceCount: null,
                    BrepEdgeCount: null,
                    Volume: null,
                    Area: null,
                    MeshVertexCount: null,
                    MeshFaceCount: null,
                    CurveLength: curve.GetLength());
            }
            if (geometry is Extrusion extrusion)
            {
                // The extrusion is converted to a temporary Brep that the using declaration
                // disposes, and its counts and mass properties are reported under the Kind
                // "Extrusion".
                using var extrusionBrep = extrusion.ToBrep();
                return extrusionBrep is not null ? BuildBrepMetrics(extrusionBrep, kindOverride: "Extrusion") : new GeometryMetrics(
                    Kind: "Extrusion",
                    BrepFaceCount: null,
                    BrepEdgeCount: null,
                    Volume: null,
                    Area: null,
                    MeshVertexCount: null,
                    MeshFaceCount: null,
                    CurveLength: null);
            }
            if (geometry is Rhino.Geometry.Point)
            {
                return new GeometryMetrics(
                    Kind: "Point",
                    BrepFaceCount: null,
                    BrepEdgeCount: null,
                    Volume: null,
                    Area: null,
                    MeshVertexCount: null,
                    MeshFaceCount: null,
                    CurveLength: null);
            }
            // The point count of a point cloud is reported in the MeshVertexCount field.
            if (geometry is PointCloud pointCloud)
            {
                return new GeometryMetrics(
                    Kind: "PointCloud",
                    BrepFaceCount: null,
                    BrepEdgeCount: null,
                    Volume: null,
                    Area: null,
                    MeshVertexCount: pointCloud.Count,
                    MeshFaceCount: null,
                    CurveLength: null);
            }
            // SubD vertex and face counts reuse the mesh count fields.
            if (geometry is SubD subD)
            {
                return new GeometryMetrics(
                    Kind: "SubD",
                    BrepFaceCount: null,
                    BrepEdgeCount: null,
                    Volume: null,
                    Area: null,
                    MeshVertexCount: subD.Vertices.Count,
                    MeshFaceCount: subD.Faces.Count,
                    CurveLength: null);
            }

            return new GeometryMetrics(
                Kind: geometry.GetType().Name,
                BrepFaceCount: null,
                BrepEdgeCount: null,
                Volume: null,
                Area: null,
                MeshVertexCount: null,
                MeshFaceCount: null,
                CurveLength: null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Face and edge counts are always filled; volume and area are each computed in their own try
    /// block, so a failure in one leaves the other and the counts intact.
    /// </summary>
    private static GeometryMetrics BuildBrepMetrics(Brep brep, string? kindOverride = null)
    {
        var faceCount = brep.Faces.Count;
        var edgeCount = brep.Edges.Count;
        double? volume = null;
        double? area = null;

        try
        {
            // Volume is only attempted for closed solids; open Breps keep a null volume.
            if (brep.IsSolid)
            {
                var volumeProps = VolumeMassProperties.Compute(brep);
                if (volumeProps is not null)
                {
                    volume = volumeProps.Volume;
                    volumeProps.Dispose();
                }
            }
        }
        catch
        {
            // Keep graceful degradation: area/faces/edges remain usable.
        }

        try
        {
            var areaProps = AreaMassProperties.Compute(brep);
            if (areaProps is not null)
            {
                area = areaProps.Area;
                // The area properties object is released through DisposeIfNeeded, which swallows
                // any failure during disposal.
                DisposeIfNeeded(areaProps);
            }
        }
        catch
        {
            // Keep graceful degradation: faces/edges remain usable.
        }

        return new GeometryMetrics(
            Kind: kindOverride ?? "Brep",
            BrepFaceCount: faceCount,
            BrepEdgeCount: edgeCount,
            Volume: volume,
            Area: area,
            MeshVertexCount: null,
            MeshFaceCount: null,
            CurveLength: null);
    }

    private static void DisposeIfNeeded(AreaMassProperties? areaMassProperties)
    {
        try
        {
            if (areaMassProperties is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
        catch
        {
            // Ignore cleanup failures for optional RhinoCommon disposable wrappers.
        }
    }

    /// <summary>
    /// Public instance ToJSON overloads are tried in order of parameter count, zero parameters
    /// first; a one-parameter overload is used only if TryCreateMethodArgument can build its
    /// argument, and overloads with more parameters are skipped. The first non-blank string result
    /// is returned; otherwise NotSupportedException is thrown, which CreateSnapshot lets propagate.
    /// </summary>
    private static string SerializeGeometry(object geometry)
    {
        foreach (var method in geometry.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(m => string.Equals(m.Name, "ToJSON", StringComparison.Ordinal))
            .OrderBy(m => m.GetParameters().Length))
        {
            var parameters = method.GetParameters();
            object?[] arguments;

            if (parameters.Length == 0)
            {
                arguments = Array.Empty<object?>();
            }
            else if (parameters.Length == 1 && TryCreateMethodArgument(parameters[0], out var firstArgument))
            {
                arguments = [firstArgument];
            }
            else
            {
                continue;
            }

            // A null, non-string or blank result moves on to the next overload; an exception
            // thrown inside ToJSON surfaces as TargetInvocationException.
            if (method.Invoke(geometry, arguments) is string json && !string.IsNullOrWhiteSpace(json))
            {
                return json;
            }
        }

        throw new NotSupportedException(
            $"RhinoCommon geometry JSON serialization API was not found for '{geometry.GetType().FullName}'. " +
            "Validate SnapshotService.ToJSON support in Rhino 8 on Windows.");
    }

    /// <summary>
    /// Throws InvalidOperationException both for a null result and for a deserialized object that
    /// is not geometry, which TryComputeGeometryMetrics catches.
    /// </summary>
    private static GeometryBase DeserializeGeometry(string geometryJson)
    {
        var value = CommonObject.FromJSON(geometryJson)
            ?? throw new InvalidOperationException("RhinoCommon returned null while deserializing snapshot geometry JSON.");
        if (value is not GeometryBase geometry)
        {
            throw new InvalidOperationException(
                $"RhinoCommon deserialized snapshot JSON as '{value.GetType().FullName}' instead of GeometryBase.");
        }

        // Asks RhinoCommon to give the object its own copy of its data before it is handed to
        // callers.
        geometry.EnsurePrivateCopy();
        return geometry;
    }

    /// <summary>
    /// Picks an argument in this order: the parameter's declared default, an empty string for
    /// string parameters, a zero-initialized value for structs, then a public parameterless
    /// constructor. For example, a bool parameter without a default gets false and a string
    /// parameter gets "".
    /// </summary>
    private static bool TryCreateMethodArgument(ParameterInfo parameter, out object? argument)
    {
        argument = null;

        if (parameter.HasDefaultValue)
        {
            argument = parameter.DefaultValue;
            return true;
        }

        if (parameter.ParameterType == typeof(string))
        {
            argument = string.Empty;
            return true;
        }

        if (parameter.ParameterType.IsValueType)
        {
            argument = Activator.CreateInstance(parameter.ParameterType);
            return true;
        }

        // A reference type without a usable parameterless constructor throws here, which returns
        // false so that overload is skipped.
        try
        {
            argument = Activator.CreateInstance(parameter.ParameterType);
            return argument is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Enum fields are stored by name and colors as "#AARRGGBB" text, and the record's fixed
    /// property order plus sorted user strings make the serialized JSON, and so the hash,
    /// deterministic for equal attributes.
    /// </summary>
    private static NormalizedAttributes BuildNormalizedAttributes(RhinoDoc doc, ObjectAttributes attributes)
    {
        var layerMetadata = ResolveLayerMetadata(doc, attributes);

        return new NormalizedAttributes(
            NullIfWhiteSpace(attributes.Name),
            attributes.LayerIndex,
            layerMetadata.Name,
            layerMetadata.FullPath,
            attributes.MaterialIndex,
            attributes.MaterialSource.ToString(),
            attributes.ColorSource.ToString(),
            FormatColor(attributes.ObjectColor),
            attributes.PlotColorSource.ToString(),
            FormatColor(attributes.PlotColor),
            attributes.PlotWeight,
            attributes.PlotWeightSource.ToString(),
            attributes.LinetypeIndex,
            attributes.LinetypeSource.ToString(),
            attributes.Mode.ToString(),
            attributes.Space.ToString(),
            attributes.WireDensity,
            attributes.Visible,
            GetNormalizedUserStrings(attributes));
    }

    /// <summary>
    /// Starts from a duplicate of the base attributes so anything not carried in the snapshot keeps
    /// its live value, and captures the RhinoGit.-prefixed user strings before they are wiped. Enum
    /// and color fields are only overwritten when the stored text parses; otherwise the live value
    /// stays.
    /// </summary>
    private static ObjectAttributes RestoreAttributes(
        RhinoDoc doc,
        ObjectAttributes baseAttributes,
        NormalizedAttributes normalizedAttributes,
        ICollection<string> warnings)
    {
        var restored = baseAttributes.Duplicate();
        var preservedUserStrings = GetUserStrings(restored)
            .Where(entry => entry.Key.StartsWith("RhinoGit.", StringComparison.Ordinal))
            .ToList();

        // A stored null name becomes an empty string, which clears any name the live object had.
        restored.Name = normalizedAttributes.Name ?? string.Empty;
        // Each index falls back to the base attributes' value when the stored reference cannot be
        // resolved in this document.
        restored.LayerIndex = ResolveLayerIndex(doc, normalizedAttributes, baseAttributes.LayerIndex, warnings);
        restored.MaterialIndex = ResolveTableIndex(doc.Materials, normalizedAttributes.MaterialIndex, baseAttributes.MaterialIndex, "material", warnings);
        restored.LinetypeIndex = ResolveTableIndex(doc.Linetypes, normalizedAttributes.LinetypeIndex, baseAttributes.LinetypeIndex, "linetype", warnings);

        if (TryParseEnum<ObjectMaterialSource>(normalizedAttributes.MaterialSource, out var materialSource))
        {
            restored.MaterialSource = materialSource;
        }

        if (TryParseEnum<ObjectColorSource>(normalizedAttributes.ColorSource, out var colorSource))
        {
            restored.ColorSource = colorSource;
        }

        if (TryParseColor(normalizedAttributes.ObjectColor, out var objectColor))
        {
            restored.ObjectColor = objectColor;
        }

        if (TryParseEnum<ObjectPlotColorSource>(normalizedAttributes.PlotColorSource, out var plotColorSource))
        {
            restored.PlotColorSource = plotColorSource;
        }

        if (TryParseColor(normalizedAttributes.PlotColor, out var plotColor))
        {
            restored.PlotColor = plotColor;
        }

        // Plot weight, wire density and visibility are copied as stored, without parsing or
        // validation.
        restored.PlotWeight = normalizedAttributes.PlotWeight;

        if (TryParseEnum<ObjectPlotWeightSource>(normalizedAttributes.PlotWeightSource, out var plotWeightSource))
        {
            restored.PlotWeightSource = plotWeightSource;
        }

        if (TryParseEnum<ObjectLinetypeSource>(normalizedAttributes.LinetypeSource, out var linetypeSource))
        {
            restored.LinetypeSource = linetypeSource;
        }

        if (TryParseEnum<ObjectMode>(normalizedAttributes.Mode, out var mode))
        {
            restored.Mode = mode;
        }

        if (TryParseEnum<ActiveSpace>(normalizedAttributes.Space, out var space))
        {
            restored.Space = space;
        }

        restored.WireDensity = normalizedAttributes.WireDensity;
        restored.Visible = normalizedAttributes.Visible;

        RestoreUserStrings(restored, normalizedAttributes.UserStrings, preservedUserStrings);
        return restored;
    }

    /// <summary>
    /// Blank keys and RhinoGit.-prefixed keys are dropped and the rest sorted ordinally, so
    /// enumeration order cannot change the hash. Example: keys "b", "A", "RhinoGit.x" become "A",
    /// "b", because 'A' (65) sorts before 'b' (98).
    /// </summary>
    private static List<UserStringEntry> GetNormalizedUserStrings(ObjectAttributes attributes)
    {
        var userStrings = attributes.GetUserStrings();
        if (userStrings is null || userStrings.Count == 0)
        {
            return [];
        }

        return userStrings.AllKeys
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Select(key => key!)
            .Where(key => !key.StartsWith("RhinoGit.", StringComparison.Ordinal))
            .OrderBy(key => key, StringComparer.Ordinal)
            .Select(key => new UserStringEntry(key, userStrings[key]))
            .ToList();
    }

    /// <summary>
    /// Unlike the normalized form, this keeps RhinoGit.-prefixed keys and does not sort;
    /// RestoreAttributes uses it to capture those keys before overwriting.
    /// </summary>
    private static IReadOnlyList<UserStringEntry> GetUserStrings(ObjectAttributes attributes)
    {
        var userStrings = attributes.GetUserStrings();
        if (userStrings is null || userStrings.Count == 0)
        {
            return Array.Empty<UserStringEntry>();
        }

        return userStrings.AllKeys
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Select(key => new UserStringEntry(key!, userStrings[key!]))
            .ToList();
    }

    /// <summary>
    /// Wipes all user strings, re-adds the preserved RhinoGit. entries, then adds the snapshot
    /// entries while skipping blank and RhinoGit.-prefixed keys, so a snapshot can never overwrite
    /// those keys. Null values are written as empty strings.
    /// </summary>
    private static void RestoreUserStrings(
        ObjectAttributes attributes,
        IEnumerable<UserStringEntry>? snapshotUserStrings,
        IEnumerable<UserStringEntry> preservedRhinoGitUserStrings)
    {
        attributes.DeleteAllUserStrings();

        foreach (var entry in preservedRhinoGitUserStrings)
        {
            attributes.SetUserString(entry.Key, entry.Value ?? string.Empty);
        }

        foreach (var entry in snapshotUserStrings ?? Array.Empty<UserStringEntry>())
        {
            if (string.IsNullOrWhiteSpace(entry.Key) || entry.Key.StartsWith("RhinoGit.", StringComparison.Ordinal))
            {
                continue;
            }

            attributes.SetUserString(entry.Key, entry.Value ?? string.Empty);
        }
    }

    /// <summary>
    /// Tries a FindIndex method first and falls back to the integer indexer; FullPath is read by
    /// reflection, and both values are null when no layer is found.
    /// </summary>
    private static LayerMetadata ResolveLayerMetadata(RhinoDoc doc, ObjectAttributes attributes)
    {
        var layer = TryInvokeMethod<Rhino.DocObjects.Layer>(doc.Layers, "FindIndex", attributes.LayerIndex)
            ?? TryGetIndexedValue<Rhino.DocObjects.Layer>(doc.Layers, attributes.LayerIndex);

        var name = NullIfWhiteSpace(layer?.Name);
        var fullPath = NullIfWhiteSpace(layer?.GetType().GetProperty("FullPath", BindingFlags.Instance | BindingFlags.Public)?.GetValue(layer)?.ToString());
        return new LayerMetadata(name, fullPath);
    }

    /// <summary>
    /// Resolution order is full path, then short name, then the stored index if it still exists and
    /// is not deleted, then the fallback. Example: if "Parent::Child" is gone but a layer named
    /// "Child" exists elsewhere, that layer's index is returned with no warning.
    /// </summary>
    private static int ResolveLayerIndex(
        RhinoDoc doc,
        NormalizedAttributes normalizedAttributes,
        int fallbackLayerIndex,
        ICollection<string> warnings)
    {
        if (!string.IsNullOrWhiteSpace(normalizedAttributes.LayerFullPath))
        {
            var fullPathIndex = TryFindLayerByFullPath(doc, normalizedAttributes.LayerFullPath);
            if (fullPathIndex.HasValue)
            {
                return fullPathIndex.Value;
            }
        }

        if (!string.IsNullOrWhiteSpace(normalizedAttributes.LayerName))
        {
            var nameIndex = TryFindLayerByName(doc, normalizedAttributes.LayerName);
            if (nameIndex.HasValue)
            {
                return nameIndex.Value;
            }
        }

        if (TryResolveExistingTableIndex(doc.Layers, normalizedAttributes.LayerIndex, out var resolvedIndex))
        {
            return resolvedIndex;
        }

        var target = normalizedAttributes.LayerFullPath ?? normalizedAttributes.LayerName;
        // The warning is only added when a path or name was stored; the warning text uses the full
        // path when present.
        if (!string.IsNullOrWhiteSpace(target))
        {
            warnings.Add($"Stored layer '{target}' was not found; kept the current live layer.");
        }

        return fallbackLayerIndex;
    }

    /// <summary>
    /// Returns the requested index when it points at an existing, non-deleted entry. Otherwise the
    /// fallback is used, with a warning only when the request was non-negative and differs from it:
    /// requested 5 with fallback 2 warns, requested -1 stays silent.
    /// </summary>
    private static int ResolveTableIndex(
        object table,
        int requestedIndex,
        int fallbackIndex,
        string tableLabel,
        ICollection<string> warnings)
    {
        if (TryResolveExistingTableIndex(table, requestedIndex, out var resolvedIndex))
        {
            return resolvedIndex;
        }

        if (requestedIndex >= 0 && requestedIndex != fallbackIndex)
        {
            warnings.Add($"Stored {tableLabel} index {requestedIndex} was not found; kept the current live {tableLabel}.");
        }

        return fallbackIndex;
    }

    private static int? TryFindLayerByFullPath(RhinoDoc doc, string layerFullPath)
    {
        // The boxed true only matches a bool parameter and -1 only an int one, so each call
        // targets a different overload signature.
        var found =
            TryInvokeIntMethod(doc.Layers, "FindByFullPath", layerFullPath, true) ??
            TryInvokeIntMethod(doc.Layers, "FindByFullPath", layerFullPath, -1);

        // Any negative result, such as -1, counts as not found.
        return found is >= 0 ? found : null;
    }

    private static int? TryFindLayerByName(RhinoDoc doc, string layerName)
    {
        // The chain stops at the first call that returns an int, even -1; a method returning
        // something other than an int yields null and the next variant is tried.
        var found =
            TryInvokeIntMethod(doc.Layers, "FindName", layerName) ??
            TryInvokeIntMethod(doc.Layers, "Find", layerName, true) ??
            TryInvokeIntMethod(doc.Layers, "Find", layerName, false) ??
            TryInvokeIntMethod(doc.Layers, "FindName", layerName, 0);

        return found is >= 0 ? found : null;
    }

    /// <summary>
    /// Negative indices, missing entries and entries whose IsDeleted property is true all count as
    /// absent; an entry without an IsDeleted property counts as present.
    /// </summary>
    private static bool TryResolveExistingTableIndex(object table, int index, out int resolvedIndex)
    {
        resolvedIndex = -1;

        if (index < 0)
        {
            return false;
        }

        var item = TryInvokeMethod<object>(table, "FindIndex", index) ?? TryGetIndexedValue<object>(table, index);
        if (item is null)
        {
            return false;
        }

        if (item.GetType().GetProperty("IsDeleted", BindingFlags.Instance | BindingFlags.Public)?.GetValue(item) is bool isDeleted && isDeleted)
        {
            return false;
        }

        resolvedIndex = index;
        return true;
    }

    /// <summary>
    /// Matches overloads by name and parameter count; each non-null argument must be an instance of
    /// its parameter type, and a null argument fits only a reference or Nullable parameter. The
    /// first overload whose result is a T is returned; exceptions thrown by the invoked method
    /// propagate.
    /// </summary>
    private static T? TryInvokeMethod<T>(object target, string methodName, params object?[] arguments) where T : class
    {
        foreach (var method in target.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(m => string.Equals(m.Name, methodName, StringComparison.Ordinal)))
        {
            var parameters = method.GetParameters();
            if (parameters.Length != arguments.Length)
            {
                continue;
            }

            var compatible = true;
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameterType = parameters[i].ParameterType;
                var argument = arguments[i];

                if (argument is null)
                {
                    if (!parameterType.IsValueType || Nullable.GetUnderlyingType(parameterType) is not null)
                    {
                        continue;
                    }

                    compatible = false;
                    break;
                }

                if (!parameterType.IsInstanceOfType(argument) && parameterType != typeof(object))
                {
                    compatible = false;
                    break;
                }
            }

            if (!compatible)
            {
                continue;
            }

            var result = method.Invoke(target, arguments);
            if (result is T typed)
            {
                return typed;
            }
        }

        return null;
    }

    /// <summary>
    /// Same matching rules as TryInvokeMethod, but only an int result ends the search; a null or
    /// non-int result moves on to the next overload.
    /// </summary>
    private static int? TryInvokeIntMethod(object target, string methodName, params object?[] arguments)
    {
        foreach (var method in target.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(m => string.Equals(m.Name, methodName, StringComparison.Ordinal)))
        {
            var parameters = method.GetParameters();
            if (parameters.Length != arguments.Length)
            {
                continue;
            }

            var compatible = true;
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameterType = parameters[i].ParameterType;
                var argument = arguments[i];

                if (argument is null)
                {
                    if (!parameterType.IsValueType || Nullable.GetUnderlyingType(parameterType) is not null)
                    {
                        continue;
                    }

                    compatible = false;
                    break;
                }

                if (!parameterType.IsInstanceOfType(argument) && parameterType != typeof(object))
                {
                    compatible = false;
                    break;
                }
            }

            if (!compatible)
            {
                continue;
            }

            var result = method.Invoke(target, arguments);
            if (result is int intResult)
            {
                return intResult;
            }
        }

        return null;
    }

    private static T? TryGetIndexedValue<T>(object target, int index) where T : class
    {
        // Only a public indexer named "Item" with exactly one int parameter is used; when none
        // exists the lookup returns null.
        var indexer = target.GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(candidate =>
                string.Equals(candidate.Name, "Item", StringComparison.Ordinal) &&
                candidate.GetIndexParameters().Length == 1 &&
                candidate.GetIndexParameters()[0].ParameterType == typeof(int));

        // The host's indexer throws for an index past the table's end, which counts as not found.
        try
        {
            return indexer?.GetValue(target, new object[] { index }) as T;
        }
        catch (TargetInvocationException)
        {
            return null;
        }
    }

    private static bool TryParseEnum<TEnum>(string? value, out TEnum result) where TEnum : struct, Enum
    {
        // Matching ignores case and returns false for null or unknown names; Enum.TryParse also
        // accepts numeric text such as "2".
        return Enum.TryParse(value, ignoreCase: true, out result);
    }

    /// <summary>
    /// Accepts exactly "#AARRGGBB", the form FormatColor writes. Example: "#FF0080C0" gives A=255,
    /// R=0, G=128, B=192; hex digits of either case parse.
    /// </summary>
    private static bool TryParseColor(string? value, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(value) || value.Length != 9 || value[0] != '#')
        {
            return false;
        }

        if (!byte.TryParse(value.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var alpha) ||
            !byte.TryParse(value.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var red) ||
            !byte.TryParse(value.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var green) ||
            !byte.TryParse(value.AsSpan(7, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var blue))
        {
            return false;
        }

        color = Color.FromArgb(alpha, red, green, blue);
        return true;
    }

    private static string ComputeSha256Hex(byte[] bytes)
    {
        // Produces 64 lowercase hex characters for the 32-byte digest.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private static string FormatColor(Color color) => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Round-trip "R" formatting in the invariant culture, comma-separated, for example "1.5,0,-2",
    /// so output does not vary with the machine's locale.
    /// </summary>
    private static string FormatPoint3d(Point3d point) =>
        FormattableString.Invariant($"{point.X:R},{point.Y:R},{point.Z:R}");

    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// The exact shape of the stored JSON; property names come from these record parameters, so
    /// renaming one changes both the stored format and the hashes of new snapshots.
    /// </summary>
    private sealed record SnapshotPayload(
        int SerializerVersion,
        string Format,
        string ObjectType,
        string GeometryJson,
        NormalizedAttributes Attributes,
        SnapshotMetadata Metadata);

    private sealed record SnapshotMetadata(
        string? Name,
        string? LayerName,
        string? LayerFullPath,
        string? BoundingBoxMin,
        string? BoundingBoxMax);

    private sealed record NormalizedAttributes(
        string? Name,
        int LayerIndex,
        string? LayerName,
        string? LayerFullPath,
        int MaterialIndex,
        string MaterialSource,
        string ColorSource,
        string ObjectColor,
        string PlotColorSource,
        string PlotColor,
        double PlotWeight,
        string PlotWeightSource,
        int LinetypeIndex,
        string LinetypeSource,
        string Mode,
        string Space,
        int WireDensity,
        bool Visible,
        List<UserStringEntry> UserStrings);

    private sealed record UserStringEntry(string Key, string? Value);

    private sealed record LayerMetadata(string? Name, string? FullPath)
    {
        /// <summary>
        /// Prefers the full path and falls back to the short name when the path is blank.
        /// </summary>
        public string? DisplayName => string.IsNullOrWhiteSpace(FullPath) ? Name : FullPath;
    }
}
