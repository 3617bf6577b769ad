/*
 * Pairs a summary with detail lines; HasChanges looks only at Lines, so the Summary text never
 * counts as a change.
 */
namespace RhinoGit.Models;

public sealed record SemanticDiff(
    string Summary,
    IReadOnlyList<string> Lines)
{
    public static SemanticDiff Empty { get; } =
        new SemanticDiff("No semantic changes detected.", Array.Empty<string>());

    public bool HasChanges => Lines.Count > 0;
}
