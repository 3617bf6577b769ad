/*
 * Checks what loading the plug-in registers and what the status, init and event-debug commands
 * print, reading the captured command line and the result of the last command from the HostTest
 * base.
 */
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoGit.UI;

namespace RhinoGit.Tests;

public sealed class CommandTests : HostTest
{
    [Fact]
    public void LoadRegistersThePanelAndSubscribesTheCollector()
    {
        Assert.Equal(LoadReturnCode.Success, LoadResult);
        Assert.True(Plugin.IsEventCollectorSubscribed);
        Assert.Contains(RhinoGitPanel.PanelId, Panels.RegisteredPanelIds);

        // Shuts down mid-test so the unsubscribe can be observed; Dispose in the base class shuts
        // down again afterwards.
        RhinoHost.Shutdown();
        Assert.False(Plugin.IsEventCollectorSubscribed);
    }

    [Fact]
    public void StatusOnASavedDocumentWithoutRepositoryPrintsTheNote()
    {
        var doc = OpenSaved();

        // Both the underscore-prefixed name here and the plain name in the next test reach the
        // same commands.
        var output = Run("_RhinoGitStatus");

        Assert.Equal(Result.Success, LastResult);
        Assert.Contains("  document: " + doc.Path, output);
        Assert.Contains("  layout:   missing", output);
        Assert.Contains("  HEAD:     <empty>", output);
        Assert.Contains("  note:     Repository not initialized. Run RhinoGitInit.", output);
    }

    [Fact]
    public void StatusAndInitOnAnUnsavedDocumentSayWhyAndDoNothing()
    {
        // Opening with a null path gives a document that has never been saved, which both commands
        // refuse before doing any work.
        RhinoDoc.Open(null);

        Assert.Contains("requires a saved .3dm document", Run("RhinoGitStatus"));
        Assert.Equal(Result.Nothing, LastResult);
        Assert.Contains("requires a saved .3dm document", Run("RhinoGitInit"));
        Assert.Equal(Result.Nothing, LastResult);
    }

    [Fact]
    public void DebugEventsFlipsTheLoggingStateEachRun()
    {
        OpenSaved();

        var first = Run("RhinoGitDebugEvents");
        var second = Run("RhinoGitDebugEvents");

        // The first toggle prints "disabled", so logging is on right after load; the guard reads
        // inactive because no command edit is in progress.
        Assert.Contains("event debug logging disabled.", first);
        Assert.Contains("event debug logging enabled.", second);
        Assert.Contains("collector=subscribed guard=inactive.", second);
    }
}
