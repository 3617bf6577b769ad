/*
 * Converts lineage relationships to lowercase snake_case wire strings and back, and records edges
 * linking a child persistent id to a parent. Both conversions throw ArgumentOutOfRangeException
 * outside the six known cases.
 */
namespace RhinoGit.Models;

public enum LineageRelationship
{
    Copy,
    BooleanPrimary,
    BooleanSecondary,
    Split,
    Join,
    Trim,
}

public static class LineageRelationshipExtensions
{
    /// <summary>
    /// Stays the inverse of FromWireString, so a new enum member needs a case in both switches. The
    /// default arm catches integers cast to the enum that name no member.
    /// </summary>
    public static string ToWireString(this LineageRelationship value) => value switch
    {
        LineageRelationship.Copy => "copy",
        LineageRelationship.BooleanPrimary => "boolean_primary",
        LineageRelationship.BooleanSecondary => "boolean_secondary",
        LineageRelationship.Split => "split",
        LineageRelationship.Join => "join",
        LineageRelationship.Trim => "trim",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown LineageRelationship value."),
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "boolean_secondary" yields BooleanSecondary but
    /// "Copy" throws.
    /// </summary>
    public static LineageRelationship FromWireString(string value) => value switch
    {
        "copy" => LineageRelationship.Copy,
        "boolean_primary" => LineageRelationship.BooleanPrimary,
        "boolean_secondary" => LineageRelationship.BooleanSecondary,
        "split" => LineageRelationship.Split,
        "join" => LineageRelationship.Join,
        "trim" => LineageRelationship.Trim,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown lineage relationship wire string."),
    };
}

public sealed record LineageEdge(
    string ChildPersistentId,
    string ParentPersistentId,
    LineageRelationship Relationship,
    string CommandName,
    string CommitId,
    DateTime CreatedUtc);
