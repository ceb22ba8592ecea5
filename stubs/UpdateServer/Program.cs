// Stand-in download server, started by hand: dotnet run --project stubs/UpdateServer -- <game folder>
//   [--port=N] [--version=V] [--schema=1] [--launcher=<exe> --launcher-version=V]
using UpdateServer;

string? Arg(string name) => args.FirstOrDefault(a => a.StartsWith(name + "="))?[(name.Length + 1)..];

using var server = new Server(args[0], int.Parse(Arg("--port") ?? "0"), Arg("--version") ?? "1", int.Parse(Arg("--schema") ?? "2"),
                              Arg("--launcher") is { } exe ? Path.GetFullPath(exe) : null, Arg("--launcher-version") ?? "").Start();
Console.WriteLine($"--base={server.BaseUrl} --pubkey={server.PubKeyHex}");
await Task.Delay(Timeout.Infinite);
