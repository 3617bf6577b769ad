// Does the host's part, as Rhino would: starts the host stand-in, loads the plug-in from its assembly,
// opens a saved document, runs the plug-in's commands and a few user edits, and shows the panel as text.
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;

// With no argument the document path points into a new temporary folder, so each run starts in a
// directory of its own.
var documentPath = args.Length > 0
    ? Path.GetFullPath(args[0])
    : Path.Combine(Directory.CreateTempSubdirectory("rhinogit-example-").FullName, "model.3dm");

// The host starts before the plug-in loads, because Start sets up the Eto platform and Application
// that the plug-in's panel is built on.
RhinoHost.Start();
// RhinoGit.dll is looked for next to this executable. It is loaded at run time, not referenced, so
// its types are reached only through reflection.
var plugIn = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RhinoGit.dll"));
var load = RhinoHost.LoadPlugIn(plugIn, out var loadMessage);
Console.WriteLine($"> load RhinoGit: {load} {loadMessage}");
if (load != Rhino.PlugIns.LoadReturnCode.Success)
{
    return 1;
}

var doc = RhinoDoc.Open(documentPath);
Console.WriteLine($"> open {documentPath}");

Script("RhinoGitDebugEvents");
Script("RhinoGitInit");

// box keeps the Id that the Box edit returns. The Move edit replaces that same object, and it is
// selected again before the panel is read.
var box = Guid.Empty;
Edit("Box", d => box = d.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(2, 2, 2)))));
// The replacement is the first box shifted 5 units along X: its corners go from 0,0,0..2,2,2 to
// 5,0,0..7,2,2.
Edit("Move", d => d.Objects.Replace(box, Brep.CreateFromBox(new BoundingBox(new Point3d(5, 0, 0), new Point3d(7, 2, 2))), quiet: true));
Edit("Curve", d => d.Objects.Add(new LineCurve(new Point3d(0, 0, 0), new Point3d(3, 4, 0))));

Script("RhinoGitStatus");

doc.Objects.FindId(box)!.Select(true);
Script("RhinoGit");
// Single throws unless exactly one panel id is registered. The ! relies on that panel being open
// for this document by now.
var panel = Panels.GetPanel(Panels.RegisteredPanelIds.Single(), doc)!;
foreach (var tab in new[] { "ShowTimelineTab", "ShowObjectHistoryTab" })
{
    panel.GetType().GetMethod(tab)!.Invoke(panel, null);
    // tab[4..^3] drops the leading "Show" and the trailing "Tab", so ShowTimelineTab is printed as
    // Timeline.
    Console.WriteLine($"> panel ({tab[4..^3]})");
    Console.Write(HeadlessPlatform.Describe((Eto.Forms.Control)panel));
}

RhinoHost.Shutdown();
return 0;

void Script(string command)
{
    Console.WriteLine($"> {command}");
    RhinoApp.RunScript(command, echo: true);
}

void Edit(string command, Action<RhinoDoc> edits)
{
    Console.WriteLine($"> {command} (user command)");
    // The edits run inside a command, so BeginCommand and EndCommand fire around them as they
    // would for a user's own command.
    RhinoHost.RunCommand(command, d =>
    {
        edits(d);
        return Result.Success;
    });
}
