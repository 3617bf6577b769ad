/*
 * Provides shared layout constants and helpers that open the RhinoGit panel for a document and
 * refresh its visible tab. OpenStatusTab switches to the Status tab before refreshing.
 */
using System;
using Eto.Drawing;
using Rhino;
using Rhino.UI;

namespace RhinoGit.UI;

internal static class UiConstants
{
    public const string MainPanelCaption = "RhinoGit";
    public static readonly Padding PanelPadding = new(12);
    public static readonly Size LayoutSpacing = new(8, 12);
}

internal static class RhinoGitPanels
{
    public static void OpenMainPanel(RhinoDoc doc)
    {
        // A null document throws here, before any panel is opened.
        ArgumentNullException.ThrowIfNull(doc);

        Panels.OpenPanel(RhinoGitPanel.PanelId);
        // Nothing is refreshed when Rhino returns no panel for this document or returns a panel of
        // another type.
        if (Panels.GetPanel(RhinoGitPanel.PanelId, doc) is RhinoGitPanel panel)
        {
            panel.RefreshActiveTab();
        }
    }

    public static void OpenStatusTab(RhinoDoc doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        Panels.OpenPanel(RhinoGitPanel.PanelId);
        if (Panels.GetPanel(RhinoGitPanel.PanelId, doc) is RhinoGitPanel panel)
        {
            panel.ShowStatusTab();
            panel.RefreshActiveTab();
        }
    }
}
