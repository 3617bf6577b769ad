// Stand-in for the Rhino host (not Rhino itself): starts the host, loads a plug-in assembly as Rhino
// would, registers its commands and runs user commands between the command events.
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino;

public static class RhinoHost
{
    private static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<PlugIn> PlugIns = new();

    /// <summary>Prepares the host: the headless Eto platform and its Application.</summary>
    public static void Start() => UI.HeadlessPlatform.Initialize();

    /// <summary>Creates the plug-in class found in the assembly, registers its commands and calls its load.</summary>
    public static LoadReturnCode LoadPlugIn(Assembly assembly, out string errorMessage)
    {
        errorMessage = string.Empty;
        var plugInType = assembly.GetTypes().Single(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
        var plugIn = (PlugIn)Activator.CreateInstance(plugInType)!;
        foreach (var type in assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var command = (Command)Activator.CreateInstance(type)!;
            Commands[command.EnglishName] = command;
        }

        PlugIns.Add(plugIn);
        return plugIn.Load(ref errorMessage);
    }

    internal static Command? FindCommand(string englishName) => Commands.GetValueOrDefault(englishName);

    /// <summary>Runs one of the host's own commands (a user's Box, Move, BooleanUnion...) on the active document.</summary>
    public static Result RunCommand(string englishName, Func<RhinoDoc, Result> run)
        => new UserCommand(englishName, run).Run(RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No active document."), RunMode.Interactive);

    /// <summary>Closes the panels, shuts the plug-ins down and forgets commands and documents.</summary>
    public static void Shutdown()
    {
        UI.Panels.CloseAll();
        foreach (var plugIn in PlugIns)
        {
            plugIn.Shutdown();
        }

        PlugIns.Clear();
        Commands.Clear();
        RhinoDoc.CloseAll();
    }

    private sealed class UserCommand(string englishName, Func<RhinoDoc, Result> run) : Command
    {
        public override string EnglishName => englishName;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => run(doc);
    }
}
