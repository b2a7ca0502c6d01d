// Drives the mod through the stand-in game exactly as the console does: command lines in, text out.
using Host;

// Each Play starts a whole game, and the game keeps process-wide state (Lang, the core's notice
// channel), so tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorriVel.Tests;

public class Play
{
    public readonly StringWriter Out = new();
    public readonly Game Game;

    public Play(params string[] without)
    {
        Game = new Game(Out, without);
        Game.Start();
    }

    /// <summary>Runs the lines and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        var sb = Out.GetStringBuilder();
        int from = sb.Length;
        foreach (var l in lines) Game.Exec(l);
        return sb.ToString(from, sb.Length - from);
    }
}
