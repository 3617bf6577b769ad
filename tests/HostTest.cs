using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;
using RhinoGit;
using RhinoGit.Storage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RhinoGit.Tests;

/// <summary>
/// Starts the host stand-in and loads the plug-in as Rhino would, captures the command line, and gives
/// each test its own folder for saved documents. The host state is static, so tests run one at a time.
/// </summary>
public abstract class HostTest : IDisposable
{
    private readonly TextWriter _previousOut = Console.Out;
    private readonly StringWriter _commandLine = new();

    protected HostTest()
    {
        Console.SetOut(_commandLine);
        RhinoHost.Start();
        LoadResult = RhinoHost.LoadPlugIn(typeof(RhinoGitPlugin).Assembly, out _);
        Folder = Directory.CreateTempSubdirectory("rhinogit-tests-").FullName;
        Command.EndCommand += OnEndCommand;
    }

    protected LoadReturnCode LoadResult { get; }

    protected string Folder { get; }

    protected Result? LastResult { get; private set; }

    private void OnEndCommand(object? sender, CommandEventArgs e) => LastResult = e.CommandResult;

    protected static RhinoGitPlugin Plugin => RhinoGitPlugin.Instance!;

    protected RhinoDoc OpenSaved(string name = "model.3dm") => RhinoDoc.Open(Path.Combine(Folder, name));

    protected static RhinoGitPaths PathsOf(RhinoDoc doc) => RhinoGitPaths.ForDocument(doc.Path!);

    /// <summary>Runs a command as typed on the command line and returns what it printed.</summary>
    protected string Run(string script) => Printed(() => RhinoApp.RunScript(script, false));

    /// <summary>Runs a user command of the host (Box, Move, BooleanUnion...) that makes the given edits.</summary>
    protected string Edit(string commandName, Action<RhinoDoc> edits) => Printed(() => RhinoHost.RunCommand(commandName, doc =>
    {
        edits(doc);
        return Result.Success;
    }));

    private string Printed(Action action)
    {
        var start = _commandLine.GetStringBuilder().Length;
        action();
        return _commandLine.ToString()[start..];
    }

    /// <summary>A saved, initialized document with one box recorded once per size: added, then scaled.</summary>
    protected (RhinoDoc Doc, Guid Id) BoxWithVersions(params double[] sizes)
    {
        var doc = OpenSaved();
        Run("RhinoGitInit");
        Guid id = Guid.Empty;
        Edit("Box", d => id = d.Objects.Add(Box(sizes[0])));
        foreach (var size in sizes.Skip(1))
        {
            Edit("Scale", d => d.Objects.Replace(id, Box(size), quiet: true));
        }

        return (doc, id);
    }

    protected static Brep Box(double size, double x = 0)
        => Brep.CreateFromBox(new BoundingBox(new Point3d(x, 0, 0), new Point3d(x + size, size, size)));

    public void Dispose()
    {
        Command.EndCommand -= OnEndCommand;
        RhinoHost.Shutdown();
        Console.SetOut(_previousOut);
        try
        {
            Directory.Delete(Folder, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
