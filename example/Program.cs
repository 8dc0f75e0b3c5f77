/*
 * Builds configuration from appsettings.json beside the executable, registers console logging and
 * the Valkey client, writes and reads back one string key, then waits for Enter so connection loss
 * and restore logs can be watched.
 */
using Elladex.Valkey;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .Build();

using var provider = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole())
    .AddValkey(configuration)
    .BuildServiceProvider();

// Resolving the multiplexer is what connects, so a missing or bad client section fails here rather
// than at AddValkey.
var database = provider.GetRequiredService<IConnectionMultiplexer>().GetDatabase();
database.StringSet("elladex:example", "hello from Elladex.Valkey");
Console.WriteLine($"Read back: {database.StringGet("elladex:example")}");

Console.WriteLine("Stop and start the server to see the connection lost and restored; press Enter to quit.");
Console.ReadLine();
