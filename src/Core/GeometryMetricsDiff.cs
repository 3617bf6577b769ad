/*
 * Turns two optional geometry metric snapshots into readable change lines added to the caller's
 * list. A missing after snapshot adds nothing. A missing before snapshot adds one summary line.
 * Otherwise a kind change comes first, then each differing metric in a fixed order, written as
 * "label: old -> new".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RhinoGit.Models;

namespace RhinoGit.Core;

public static class GeometryMetricsDiff
{
    public static void AppendMetricLines(
        GeometryMetrics? before,
        GeometryMetrics? after,
        IList<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        if (after is null)
        {
            return;
        }

        if (before is null)
        {
            lines.Add($"Geometry ({after.Kind}): {FormatSnapshot(after)}");
            return;
        }

        // Ordinal comparison, so kinds that differ only in letter case still count as a change.
        if (!string.Equals(before.Kind, after.Kind, System.StringComparison.Ordinal))
        {
            lines.Add($"Geometry kind: {before.Kind} -> {after.Kind}");
        }

        AppendIntChange(lines, "Brep faces", before.BrepFaceCount, after.BrepFaceCount);
        AppendIntChange(lines, "Brep edges", before.BrepEdgeCount, after.BrepEdgeCount);
        AppendDoubleChange(lines, "Volume", before.Volume, after.Volume);
        AppendDoubleChange(lines, "Area", before.Area, after.Area);
        AppendIntChange(lines, "Mesh vertices", before.MeshVertexCount, after.MeshVertexCount);
        AppendIntChange(lines, "Mesh faces", before.MeshFaceCount, after.MeshFaceCount);
        AppendDoubleChange(lines, "Curve length", before.CurveLength, after.CurveLength);
    }

    private static string FormatSnapshot(GeometryMetrics m)
    {
        var parts = new List<string>();
        if (m.BrepFaceCount is int fc)
        {
            parts.Add($"{fc} faces");
        }

        if (m.BrepEdgeCount is int ec)
        {
            parts.Add($"{ec} edges");
        }

        if (m.Volume is double vol)
        {
            parts.Add($"vol {FormatDouble(vol)}");
        }

        if (m.Area is double area)
        {
            parts.Add($"area {FormatDouble(area)}");
        }

        if (m.MeshVertexCount is int mv)
        {
            parts.Add($"{mv} mesh vertices");
        }

        if (m.MeshFaceCount is int mf)
        {
            parts.Add($"{mf} mesh faces");
        }

        if (m.CurveLength is double len)
        {
            parts.Add($"length {FormatDouble(len)}");
        }

        // A snapshot with every metric null yields the placeholder instead of an empty string.
        return parts.Count == 0 ? "(no numeric metrics)" : string.Join(", ", parts);
    }

    private static void AppendIntChange(
        IList<string> lines,
        string label,
        int? before,
        int? after)
    {
        if (after is null && before is null)
        {
            return;
        }

        if (before == after)
        {
            return;
        }

        lines.Add($"{label}: {FormatInt(before)} -> {FormatInt(after)}");
    }

    private static void AppendDoubleChange(
        IList<string> lines,
        string label,
        double? before,
        double? after)
    {
        if (after is null && before is null)
        {
            return;
        }

        // Values within an absolute 1e-9 of each other count as unchanged, whatever their size. A
        // null on one side always produces a line.
        if (before is double a && after is double b && System.Math.Abs(a - b) < 1e-9)
        {
            return;
        }

        lines.Add($"{label}: {FormatDouble(before)} -> {FormatDouble(after)}");
    }

    private static string FormatInt(int? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? "<none>";

    /// <summary>
    /// "0.###" rounds to at most three decimals with no trailing zeros, in invariant culture, so
    /// 1.23456 becomes "1.235". A change of 1.0 to 1.0001 passes the 1e-9 test but prints as "Area:
    /// 1 -&gt; 1".
    /// </summary>
    private static string FormatDouble(double? value) =>
        value is null
            ? "<none>"
            : value.Value.ToString("0.###", CultureInfo.InvariantCulture);
}
