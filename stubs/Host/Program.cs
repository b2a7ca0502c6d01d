// Stand-in game (the host): the console. `dotnet run --project stubs/Host [-- [--without NAME]… [FILE]]`
// reads commands from FILE, else from standard input, one a line (`#` starts a comment).
using Host;

var without = new List<string>();
string file = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--without" && i + 1 < args.Length) without.Add(args[++i]);
    else file = args[i];
}
var game = new Game(Console.Out, without);
game.Start();
if (game.Server.ShutDownRequested) return;
Console.WriteLine("started; type commands (join NAME first)");
var input = file != null ? new StreamReader(file) : Console.In;
string line;
while ((line = input.ReadLine()) != null)
{
    if (file != null && line.Trim().Length > 0 && !line.TrimStart().StartsWith('#')) Console.WriteLine("> " + line.Trim());
    game.Exec(line);
    if (game.Server.ShutDownRequested) break;
}
