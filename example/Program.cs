// The host's part: starts the host stand-in on a data folder, loads ProductionModule, runs the
// runtime lifecycle and shuts down. Usage: dotnet run --project example -- <data folder>
using Plugin.FlowNodes.Production;
using SDM.Host;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <data folder>");
    return 2;
}

await using var host = new PlatformHost(args[0]);
host.Load(new ProductionModule());
await host.StartAsync();
await host.StopAsync();
return 0;
