/*
 * Compares two history snapshots of one object and returns a SemanticDiff made of readable change
 * lines plus a one-line summary. Compare first handles the added case (no before) and the deleted
 * case (after is a tombstone). Otherwise it appends lines for type, layer, name, bounding box,
 * geometry hash and attributes hash, in that order. Bounding boxes are parsed from "x,y,z" text,
 * and a box that fails to parse is treated as absent. BuildSummary derives the summary by matching
 * line prefixes, so any change to the line wording must keep those prefixes in step.
 */
using System.Globalization;

using RhinoGit.Models;

namespace RhinoGit.Core;

/// <summary>
/// Compares two object history entries and describes their semantic differences.
/// </summary>
public sealed class DiffService : IDiffService
{
    /// <summary>
    /// The after entry is required and a null before means the object is new. The null-before check
    /// runs ahead of the tombstone check, so a tombstone with no before entry is reported as Added.
    /// </summary>
    public SemanticDiff Compare(ObjectHistoryEntry? before, ObjectHistoryEntry? after)
    {
        ArgumentNullException.ThrowIfNull(after);

        List<string> lines = [];
        if (before is null)
        {
            lines.Add($"Added: type={Format(after.ObjectType)}, layer={Format(after.LayerName)}, name={Format(after.Name)}");
            AppendBoundingBox(lines, before: null, after);
            return new SemanticDiff(BuildSummary(lines, addedOrDeleted: "added"), lines);
        }

        // A deletion yields only the one Deleted line, with no bounding-box or hash lines.
        if (after.IsTombstone)
        {
            lines.Add($"Deleted: type={Format(before.ObjectType)}, layer={Format(before.LayerName)}, name={Format(before.Name)}");
            return new SemanticDiff(BuildSummary(lines, addedOrDeleted: "deleted"), lines);
        }

        // StringEquals treats null and empty as equal, so null to "" is not reported as a change.
        if (!StringEquals(before.ObjectType, after.ObjectType))
            lines.Add($"Type: {Format(before.ObjectType)} -> {Format(after.ObjectType)}");

        if (!StringEquals(before.LayerName, after.LayerName))
            lines.Add($"Layer: {Format(before.LayerName)} -> {Format(after.LayerName)}");

        if (!StringEquals(before.Name, after.Name))
            lines.Add($"Name: {Format(before.Name)} -> {Format(after.Name)}");

        AppendBoundingBox(lines, before, after);

        bool geometryChanged = !StringEquals(before.GeometryHash, after.GeometryHash);
        bool attributesChanged = !StringEquals(before.AttributesHash, after.AttributesHash);
        if (geometryChanged)
            lines.Add($"Geometry hash: {ShortHash(before.GeometryHash)} -> {ShortHash(after.GeometryHash)}");
        // The attributes-hash line is left out when a Layer: or Name: line already exists. A type,
        // box or geometry change does not suppress it.
        if (attributesChanged && !HasAttributeLine(lines))
            lines.Add($"Attributes hash: {ShortHash(before.AttributesHash)} -> {ShortHash(after.AttributesHash)}");

        // With no differing fields the shared empty result is returned, so BuildSummary's "No
        // semantic changes detected." text is never reached from here.
        if (lines.Count is 0)
            return SemanticDiff.Empty;
        return new SemanticDiff(BuildSummary(lines, addedOrDeleted: null), lines);
    }

    /// <summary>
    /// The before entry may be null in the added case. It then parses to no box, and the after box
    /// is printed in absolute coordinates.
    /// </summary>
    private static void AppendBoundingBox(List<string> lines, ObjectHistoryEntry? before, ObjectHistoryEntry after)
    {
        BoundingBox? beforeBox = TryParseBox(before?.BoundingBoxMin, before?.BoundingBoxMax);
        BoundingBox? afterBox = TryParseBox(after.BoundingBoxMin, after.BoundingBoxMax);

        if (afterBox is null && beforeBox is null)
            return;

        if (beforeBox is null && afterBox is not null)
        {
            lines.Add(
                $"BoundingBox: <none> -> min=({Format(afterBox.Value.MinX)},{Format(afterBox.Value.MinY)},{Format(afterBox.Value.MinZ)}) max=({Format(afterBox.Value.MaxX)},"
                + $"{Format(afterBox.Value.MaxY)},{Format(afterBox.Value.MaxZ)})"
            );
            return;
        }

        // Here the before box is known to be present, so the after box is missing or unparseable.
        if (afterBox is null)
        {
            lines.Add("BoundingBox: removed");
            return;
        }

        // Example: before min (0,0,0) max (2,2,2) and after min (1,0,0) max (3,2,2) move the
        // center x from 1 to 2, giving Δx=+1. The sizes are equal, so only the center line is
        // added.
        double deltaCenterX = ((afterBox.Value.MinX + afterBox.Value.MaxX) / 2d) - ((beforeBox!.Value.MinX + beforeBox.Value.MaxX) / 2d);
        double deltaCenterY = ((afterBox.Value.MinY + afterBox.Value.MaxY) / 2d) - ((beforeBox.Value.MinY + beforeBox.Value.MaxY) / 2d);
        double deltaCenterZ = ((afterBox.Value.MinZ + afterBox.Value.MaxZ) / 2d) - ((beforeBox.Value.MinZ + beforeBox.Value.MaxZ) / 2d);
        double deltaSizeX = (afterBox.Value.MaxX - afterBox.Value.MinX) - (beforeBox.Value.MaxX - beforeBox.Value.MinX);
        double deltaSizeY = (afterBox.Value.MaxY - afterBox.Value.MinY) - (beforeBox.Value.MaxY - beforeBox.Value.MinY);
        double deltaSizeZ = (afterBox.Value.MaxZ - afterBox.Value.MinZ) - (beforeBox.Value.MaxZ - beforeBox.Value.MinZ);

        // The comparison uses an absolute tolerance in model units, not one relative to the box
        // size.
        const double epsilon = 1e-6;
        bool centerChanged = Math.Abs(deltaCenterX) > epsilon || Math.Abs(deltaCenterY) > epsilon || Math.Abs(deltaCenterZ) > epsilon;
        bool sizeChanged = Math.Abs(deltaSizeX) > epsilon || Math.Abs(deltaSizeY) > epsilon || Math.Abs(deltaSizeZ) > epsilon;

        if (centerChanged)
        {
            lines.Add(
                $"BoundingBox center moved (Δx={FormatSigned(deltaCenterX)}, Δy={FormatSigned(deltaCenterY)}, Δz={FormatSigned(deltaCenterZ)})"
            );
        }

        if (sizeChanged)
        {
            lines.Add(
                $"BoundingBox size changed (Δx={FormatSigned(deltaSizeX)}, Δy={FormatSigned(deltaSizeY)}, Δz={FormatSigned(deltaSizeZ)})"
            );
        }

        // The derived metrics run whenever both boxes exist, whatever the flags say. A pure move
        // leaves the diagonal and volume equal, so it adds nothing more.
        AppendBoundingBoxDerivedMetrics(lines, beforeBox.Value, afterBox.Value);
    }

    /// <summary>
    /// Example: a 1×1×1 box growing to 2×1×1 changes the diagonal from √3 ≈ 1.732 to √6 ≈ 2.449 and
    /// the volume from 1 to 2.
    /// </summary>
    private static void AppendBoundingBoxDerivedMetrics(List<string> lines, BoundingBox before, BoundingBox after)
    {
        const double epsilon = 1e-6;

        double beforeDiagonalLength = BoxDiagonal(before);
        double afterDiagonalLength = BoxDiagonal(after);
        if (Math.Abs(beforeDiagonalLength - afterDiagonalLength) > epsilon)
        {
            lines.Add($"BoundingBox diagonal length: {Format(beforeDiagonalLength)} -> {Format(afterDiagonalLength)}");
        }

        double beforeVolume = BoxVolume(before);
        double afterVolume = BoxVolume(after);
        if (Math.Abs(beforeVolume - afterVolume) > epsilon)
        {
            lines.Add($"BoundingBox axis-aligned volume: {Format(beforeVolume)} -> {Format(afterVolume)}");
        }
    }

    /// <summary>
    /// Min and max are not checked for order. An inverted axis gives a negative extent, which
    /// squaring hides here but which flips the sign in BoxVolume.
    /// </summary>
    private static double BoxDiagonal(BoundingBox box)
    {
        double dx = box.MaxX - box.MinX;
        double dy = box.MaxY - box.MinY;
        double dz = box.MaxZ - box.MinZ;
        return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
    }

    private static double BoxVolume(BoundingBox box)
        => (box.MaxX - box.MinX) * (box.MaxY - box.MinY) * (box.MaxZ - box.MinZ);

    private readonly record struct BoundingBox(
        double MinX,
        double MinY,
        double MinZ,
        double MaxX,
        double MaxY,
        double MaxZ
    );

    /// <summary>
    /// Returns a box only when both the min and max texts parse. Either one failing yields null.
    /// </summary>
    private static BoundingBox? TryParseBox(string? minText, string? maxText)
    {
        static (double, double, double)? ParsePoint(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // The input must have exactly three comma-separated parts. Because of the invariant
            // culture, "1.5,2,3" parses, while "1,5,2,3" splits into four parts and is rejected.
            // NumberStyles.Float accepts surrounding whitespace, a sign, a decimal point and an
            // exponent, but not thousands separators.
            string[] parts = text.Split(',');
            if (parts.Length is not 3)
                return null;

            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
                return null;
            if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                return null;
            if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
                return null;

            return (x, y, z);
        }

        (double, double, double)? min = ParsePoint(minText);
        (double, double, double)? max = ParsePoint(maxText);

        if (min is null || max is null)
            return null;

        return new BoundingBox(
            MinX: min.Value.Item1,
            MinY: min.Value.Item2,
            MinZ: min.Value.Item3,
            MaxX: max.Value.Item1,
            MaxY: max.Value.Item2,
            MaxZ: max.Value.Item3
        );
    }

    /// <summary>
    /// Categories come out in this fixed order no matter how the lines were appended. For example,
    /// a Name line plus a center-moved line give "Name, BoundingBox changed".
    /// </summary>
    private static string BuildSummary(List<string> lines, string? addedOrDeleted)
    {
        if (addedOrDeleted is not null)
            return $"Object {addedOrDeleted}";

        List<string> changed = [];
        if (lines.Any(l => l.StartsWith("Type:", StringComparison.Ordinal)))
            changed.Add("Type");
        if (lines.Any(l => l.StartsWith("Layer:", StringComparison.Ordinal)))
            changed.Add("Layer");
        if (lines.Any(l => l.StartsWith("Name:", StringComparison.Ordinal)))
            changed.Add("Name");
        if (lines.Any(l => l.StartsWith("BoundingBox", StringComparison.Ordinal)))
            changed.Add("BoundingBox");
        if (lines.Any(l => l.StartsWith("Geometry hash:", StringComparison.Ordinal)))
            changed.Add("Geometry");
        if (lines.Any(l => l.StartsWith("Attributes hash:", StringComparison.Ordinal)))
            changed.Add("Attributes");

        return changed.Count is 0
            ? "No semantic changes detected."
            : string.Join(", ", changed) + " changed";
    }

    /// <summary>
    /// Only the Layer and Name prefixes count here. A Type line does not suppress the attributes
    /// hash.
    /// </summary>
    private static bool HasAttributeLine(List<string> lines)
        => lines.Any(l => l.StartsWith("Layer:", StringComparison.Ordinal) || l.StartsWith("Name:", StringComparison.Ordinal));

    private static bool StringEquals(string? a, string? b)
        => string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);

    private static string Format(string? value)
        => string.IsNullOrWhiteSpace(value) ? "<none>" : value;

    /// <summary>
    /// Prints at most three decimals and drops trailing zeros, so 1.23456 becomes "1.235" and 2.0
    /// becomes "2".
    /// </summary>
    private static string Format(double value)
        => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A magnitude below epsilon prints as an unsigned "0". Values above epsilon that still round
    /// to zero keep their sign, so 0.0004 prints "+0".
    /// </summary>
    private static string FormatSigned(double value)
    {
        const double epsilon = 1e-6;
        if (Math.Abs(value) < epsilon)
            return "0";

        string formatted = Math.Abs(value).ToString("0.###", CultureInfo.InvariantCulture);
        return value > 0 ? $"+{formatted}" : $"-{formatted}";
    }

    private static string ShortHash(string? hash)
    {
        if (string.IsNullOrWhiteSpace(hash))
            return "<none>";

        const int size = 8;
        return hash.Length > size ? hash[..size] : hash;
    }
}
