// Runs the Google stand-in on its own: dotnet run --project stubs/GoogleStandIn -- --urls http://127.0.0.1:5099
await PellaFen.Stubs.GoogleStandIn.GoogleStandInServer.Create(args).RunAsync();
