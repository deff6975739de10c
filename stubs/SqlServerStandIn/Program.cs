// Stand-in for Microsoft SQL Server (not available on this machine): listens on 127.0.0.1 and
// speaks TDS 7.4 with TLS, keeping each database as a SQLite file in the data folder.
// Start: dotnet run --project stubs/SqlServerStandIn -- <port> <dataFolder>
using CyroDex.Stubs.SqlServer;

using var server = new SqlServerStandIn(int.Parse(args[0]), args[1]);
server.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}, data in {args[1]}");
await Task.Delay(Timeout.Infinite);
