// Stand-in for the Rhino host: the command line (standard output) and running commands by name.
using Rhino.Commands;

namespace Rhino;

public static class RhinoApp
{
    public static void WriteLine(string message) => Console.WriteLine(message);

    /// <summary>Runs a registered command by its English name; a leading '_' and spaces are ignored.</summary>
    public static bool RunScript(string script, bool echo)
    {
        var name = script.Trim().TrimStart('_').Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        var command = RhinoHost.FindCommand(name);
        var doc = RhinoDoc.ActiveDoc;
        if (command is null || doc is null)
        {
            WriteLine($"Unknown command: {name}");
            return false;
        }

        command.Run(doc, RunMode.Scripted);
        return true;
    }
}
