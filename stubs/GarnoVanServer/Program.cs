// Stands in for the GarnoVan payment service: dotnet run --project stubs/GarnoVanServer -- PORT
using System;
using System.Threading;

var server = new GarnoVanServer.Service(args.Length > 0 ? int.Parse(args[0]) : 5055);
server.Start();
Console.WriteLine($"GarnoVan service stand-in on {server.Url}");
Thread.Sleep(Timeout.Infinite);
