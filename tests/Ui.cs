/*
 * Locates panel controls by walking the visible control tree, so hidden controls and unselected
 * tab pages never match. Each lookup starts again from the document's panel, and First throws when
 * nothing visible matches.
 */
using Eto.Forms;
using Rhino;
using Rhino.UI;
using RhinoGit.UI;

namespace RhinoGit.Tests;

/// <summary>Finds the open panel's controls the way a user would see them: by their text.</summary>
internal static class Ui
{
    public static RhinoGitPanel Panel(RhinoDoc doc) => (RhinoGitPanel)Panels.GetPanel(RhinoGitPanel.PanelId, doc)!;

    public static string Text(RhinoDoc doc) => HeadlessPlatform.Describe(Panel(doc));

    public static Button Button(RhinoDoc doc, string text) => All<Button>(Panel(doc)).First(b => b.Text == text);

    public static CheckBox CheckBox(RhinoDoc doc, string textStart) => All<CheckBox>(Panel(doc)).First(c => c.Text.StartsWith(textStart, StringComparison.Ordinal));

    /// <summary>The top grid of the visible tab.</summary>
    public static GridView Grid(RhinoDoc doc) => All<GridView>(Panel(doc)).First();

    /// <summary>Clicks the display mode radio button with this text.</summary>
    public static void DisplayMode(RhinoDoc doc, string text) => All<RadioButton>(Panel(doc)).First(r => r.Text == text).Checked = true;

    /// <summary>
    /// Depth-first, parent before children. An invisible control hides its whole subtree, and a tab
    /// control is entered only through its selected page.
    /// </summary>
    private static IEnumerable<T> All<T>(Control control) where T : Control
    {
        if (!control.Visible)
        {
            yield break;
        }

        if (control is T match)
        {
            yield return match;
        }

        if (control is TabControl tabs)
        {
            control = tabs.SelectedPage;
        }

        if (control is not Container container)
        {
            yield break;
        }

        // An Eto Panel holds one Content rather than a Controls list; a panel with no content
        // falls through to Controls.
        var children = container is Eto.Forms.Panel { Content: { } content } ? new[] { content } : container.Controls;
        foreach (var child in children)
        {
            foreach (var found in All<T>(child))
            {
                yield return found;
            }
        }
    }
}
