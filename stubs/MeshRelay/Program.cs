// MeshRelay stand-in (not MeshCentral): plays a relay with the agent's file side on a folder of this machine.
// Start: dotnet run --project stubs/MeshRelay -- PORT [FOLDER]   (port 0 picks a free one; the folder defaults to the current one)
var port = args.Length > 0 ? int.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 0;
var folder = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
using var relay = new MeshRelay.RelayServer(folder, port);
Console.WriteLine($"MeshRelay stand-in on {relay.Uri}, serving {Path.GetFullPath(folder)}; Ctrl+C stops it.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
