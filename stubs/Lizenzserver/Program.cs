// Stand-in for the maker's licence server (see Abgleichstelle.cs): it always refuses.
// Start: dotnet run --project stubs/Lizenzserver [-- http://127.0.0.1:<port>]; without an address a free port is taken.
using Lizenzserver;
using Microsoft.Extensions.Hosting;

var app = Abgleichstelle.Erstellen(args.FirstOrDefault() ?? "http://127.0.0.1:0");
await app.StartAsync();
Console.WriteLine($"OBVOLIN_LIZENZSERVER={app.Urls.First()}/");
await app.WaitForShutdownAsync();
