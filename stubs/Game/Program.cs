// Stand-in for the game (a host program that is not rebuilt here): it takes the launcher's
// handoff over the named pipe and says whom it received.
using System.IO.Pipes;
using System.Text.Json;
using TalnoVan.Network;

string? Option(string prefix) => args.FirstOrDefault(a => a.StartsWith(prefix))?[prefix.Length..];
var log = Array.IndexOf(args, "--log") is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;

using var pipe = new NamedPipeClientStream(".", Option("--wct-handoff-pipe=") ?? "", PipeDirection.In, PipeOptions.CurrentUserOnly);
await pipe.ConnectAsync(30_000);
var handoff = await JsonSerializer.DeserializeAsync<LauncherHandoff>(pipe, Protocol.Json)
    ?? throw new InvalidDataException("The launcher sent no handoff.");
var line = $"Received {handoff.Session.Account.Username} from {handoff.Server}";
if (log is not null) File.WriteAllText(log, line + Environment.NewLine);
else Console.WriteLine(line);
if (!args.Contains("--headless"))
{
    Console.WriteLine("Game running. Press Enter to close.");
    Console.ReadLine();
}
