/*
 * Checks the panel's status tab as text: what it shows for unsaved, uninitialized and initialized
 * documents, that its init button creates the database, and that its lineage checkboxes write the
 * plug-in settings the event collector reads during a later boolean.
 */
using Rhino;
using RhinoGit.Core;

namespace RhinoGit.Tests;

public sealed class PanelTests : HostTest
{
    [Fact]
    public void RhinoGitOpensThePanelForTheDocument()
    {
        var doc = OpenSaved();

        Run("RhinoGit");
        // The status tab is opened by hand; the rendered tab strip marks the active tab in angle
        // brackets.
        Ui.Panel(doc).ShowStatusTab();

        var text = Ui.Text(doc);
        Assert.Contains("Object History | Timeline | <Status>", text);
        Assert.Contains("Repository not initialized", text);
        // The folder button stays disabled until a repository exists.
        Assert.Contains("[Refresh]  [Initialize repository]  [Open repository folder] (disabled)", text);
        Assert.Contains("Path  " + doc.Path, text);
    }

    [Fact]
    public void StatusTabInitializesTheRepository()
    {
        var doc = OpenSaved();
        Run("RhinoGit");
        Ui.Panel(doc).ShowStatusTab();

        Ui.Button(doc, "Initialize repository").PerformClick();

        var text = Ui.Text(doc);
        Assert.True(File.Exists(PathsOf(doc).DatabasePath));
        Assert.Contains("Repository ready", text);
        Assert.Contains("Schema  v1", text);
        Assert.Contains("HEAD  (empty)", text);
        // Once the database exists the init button is disabled, so a second init can't be started
        // from the tab.
        Assert.Contains("[Initialize repository] (disabled)", text);
    }

    [Fact]
    public void StatusTabOnAnUnsavedDocumentAsksToSave()
    {
        var doc = RhinoDoc.Open(null);
        Run("RhinoGit");
        Ui.Panel(doc).ShowStatusTab();

        var text = Ui.Text(doc);
        Assert.Contains("Save the .3dm to enable RhinoGit", text);
        Assert.Contains("[Initialize repository] (disabled)", text);
    }

    [Fact]
    public void LineageCheckBoxesWriteTheSettingsTheCollectorReads()
    {
        var doc = OpenSaved();
        Run("RhinoGitInit");
        Run("RhinoGit");
        Ui.Panel(doc).ShowStatusTab();

        // Unchecking "Solid tools" turns off only the boolean lineage setting; the lineage graph
        // setting stays on.
        Ui.CheckBox(doc, "Solid tools").Checked = false;

        Assert.False(Plugin.BooleanLineageEnabled);
        Assert.True(Plugin.LineageGraphEnabled);
        Guid a = Guid.Empty, union = Guid.Empty;
        Edit("Box", d => { a = d.Objects.Add(Box(1)); d.Objects.Add(Box(1, x: 3)); });
        var pid = doc.Objects.FindId(a)!.Attributes.GetUserString(RhinoGitUserStrings.PersistentId);
        var output = Edit("BooleanUnion", d =>
        {
            // Default enumeration settings list only live, visible objects, here the two boxes
            // just added.
            foreach (var obj in d.Objects.GetObjectList(new Rhino.DocObjects.ObjectEnumeratorSettings()))
            {
                d.Objects.Delete(obj.Id, quiet: true);
            }

            union = d.Objects.Add(Box(4));
        });
        Assert.DoesNotContain("inherits version history", output);
        // With boolean lineage off, the union result gets a fresh id instead of inheriting one of
        // its inputs.
        Assert.NotEqual(pid, doc.Objects.FindId(union)!.Attributes.GetUserString(RhinoGitUserStrings.PersistentId));

        // Refreshing re-reads the settings, so the checkboxes show the same state the plug-in
        // holds.
        Ui.Panel(doc).RefreshActiveTab();
        Assert.Contains("[ ] Solid tools", Ui.Text(doc));
        Assert.Contains("[x] Lineage graph", Ui.Text(doc));
    }
}
