// Stand-in for the Rhino host: commands and the command events.
namespace Rhino.Commands;

/// <summary>
/// Unlike this stub, RhinoCommon's Result also has UnknownCommand and ExitRhino.
/// </summary>
public enum Result
{
    Success = 0,
    Cancel = 1,
    Nothing = 2,
    Failure = 3,
}

public enum RunMode
{
    Interactive = 0,
    Scripted = 1,
}

public sealed class CommandEventArgs(string commandEnglishName, Result commandResult) : EventArgs
{
    public string CommandEnglishName { get; } = commandEnglishName;

    public Result CommandResult { get; } = commandResult;
}

public abstract class Command
{
    public static event EventHandler<CommandEventArgs>? BeginCommand;

    public static event EventHandler<CommandEventArgs>? EndCommand;

    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    /// <summary>Raises BeginCommand, runs the command and raises EndCommand with its result.</summary>
    internal Result Run(RhinoDoc doc, RunMode mode)
    {
        BeginCommand?.Invoke(this, new CommandEventArgs(EnglishName, Result.Success));
        var result = Result.Failure;
        try
        {
            result = RunCommand(doc, mode);
        }
        finally
        {
            EndCommand?.Invoke(this, new CommandEventArgs(EnglishName, result));
        }

        return result;
    }
}
