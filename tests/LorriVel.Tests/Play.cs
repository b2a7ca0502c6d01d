// Drives the mod through the stand-in game exactly as the console does: command lines in, text out.
using Host;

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
