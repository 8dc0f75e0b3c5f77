/*
 * Tests AddValkey and ValkeyConfigurationOptionsFactory against a live server using in-memory
 * configuration under the ValkeyClient section. The multiplexer is resolved through a service
 * provider whose only logger records event ids. The tests check database selection, connection
 * lifecycle logging, option mapping and defaults, retry policy parsing, and duplicate
 * registration.
 */
using System.Collections.Concurrent;
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Elladex.Valkey.Tests;

// Needs a server on localhost:6379; .ci/run starts one.
public class ValkeyTests
{
    /// <summary>
    /// Prefixes each key with the section name, so ("Endpoints:0", "localhost:6379") becomes
    /// ValkeyClient:Endpoints:0; with no pairs the section is absent.
    /// </summary>
    private static IConfiguration Config(params (string Key, string Value)[] pairs) =>
        new ConfigurationBuilder()
            .AddInMemoryCollection(pairs.ToDictionary(p => "ValkeyClient:" + p.Key, p => p.Value))
            .Build();

    /// <summary>
    /// Adds the recorder as a logger provider, so log entries from the Valkey services land in its
    /// event-id queue.
    /// </summary>
    private static ServiceProvider Resolve(IConfiguration configuration, RecordingLogger logger) =>
        new ServiceCollection()
            .AddLogging(b => b.AddProvider(logger))
            .AddValkey(configuration)
            .BuildServiceProvider();

    [Fact]
    public void ResolvedConnectionRoundTripsInConfiguredDatabase()
    {
        using var provider = Resolve(Config(("Endpoints:0", "localhost:6379"), ("DefaultDatabase", "3")), new());
        var connection = provider.GetRequiredService<IConnectionMultiplexer>();

        connection.GetDatabase().StringSet("elladex:test", "value");

        // Reading through an explicit database 3 shows the unnumbered GetDatabase call used the
        // configured DefaultDatabase.
        Assert.Equal("value", connection.GetDatabase(3).StringGet("elladex:test"));
    }

    [Fact]
    public async Task LogsConnectedThenLostAndRestored()
    {
        var logger = new RecordingLogger();
        // AllowAdmin is set because CLIENT KILL is an admin command, which the client refuses
        // without it.
        using var provider = Resolve(Config(("Endpoints:0", "localhost:6379"), ("AllowAdmin", "true")), logger);
        var connection = provider.GetRequiredService<IConnectionMultiplexer>();
        // The connected event is logged during resolution, before any command runs.
        Assert.Equal([Events.ValkeyConnectedId], logger.EventIds);

        // CLIENT ID returns this connection's server-side id; skipMe false lets ClientKill drop
        // the caller's own connection.
        long id = (long)connection.GetDatabase().Execute("CLIENT", "ID");
        connection.GetServer("localhost:6379").ClientKill(id, skipMe: false);

        // The client reconnects at once and raises its events on worker threads, so lost and restored
        // may be logged in either order.
        for (int i = 0; i < 100 && logger.EventIds.Length < 3; i++)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, until the two events after
            // connected have arrived.
            await Task.Delay(100);
        }
        // Skip(1) drops the connected id and Order sorts the rest, so the assertion holds
        // whichever of lost and restored came first.
        Assert.Equal([Events.ValkeyConnectionLostId, Events.ValkeyConnectionRestoredId], logger.EventIds.Skip(1).Order());
    }

    [Fact]
    public void SetKeysOverrideAbsentKeysKeepDefaultsAndBlankEndpointsAreSkipped()
    {
        // Blank and whitespace endpoints surround one real endpoint, so only a:1 should survive.
        var options = ValkeyConfigurationOptionsFactory.Create(Config(
            ("Endpoints:0", " "), ("Endpoints:1", "a:1"), ("Endpoints:2", ""), ("AbortOnConnectFail", "false"),
            ("AllowAdmin", "true"), ("AsyncTimeout", "11"), ("ClientName", "n"), ("ConnectRetry", "7"), ("ConnectTimeout", "12"),
            ("DefaultDatabase", "5"), ("KeepAlive", "13"), ("Password", "p"), ("ServiceName", "s"), ("Ssl", "true"), ("SyncTimeout", "14")));
        Assert.Equal(new DnsEndPoint("a", 1), Assert.Single(options.EndPoints));
        Assert.Equal((false, true, 11, "n", 7, 12, (int?)5, 13, "p", "s", true, 14), Values(options));

        // With only an endpoint set, every compared property must equal a fresh
        // ConfigurationOptions, showing absent keys keep library defaults.
        var defaults = ValkeyConfigurationOptionsFactory.Create(Config(("Endpoints:0", "a:1")));
        Assert.Equal(Values(new ConfigurationOptions()), Values(defaults));
    }

    /// <summary>
    /// Packs the twelve mapped properties into one tuple so a single Equal compares them all.
    /// </summary>
    private static object Values(ConfigurationOptions o) => (o.AbortOnConnectFail, o.AllowAdmin, o.AsyncTimeout, o.ClientName,
        o.ConnectRetry, o.ConnectTimeout, o.DefaultDatabase, o.KeepAlive, o.Password, o.ServiceName, o.Ssl, o.SyncTimeout);

    [Fact]
    public void RetryPolicyMatchesInAnyCaseAndUnknownKeepsDefault()
    {
        IReconnectRetryPolicy Policy(string name) =>
            ValkeyConfigurationOptionsFactory.Create(Config(("ReconnectRetryPolicy", name))).ReconnectRetryPolicy;

        Assert.IsType<LinearRetry>(Policy("LINEAR"));
        Assert.IsType<ExponentialRetry>(Policy("Exponential"));
        // An unrecognized name must leave whatever policy type a default ConfigurationOptions
        // carries.
        Assert.IsType(new ConfigurationOptions().ReconnectRetryPolicy.GetType(), Policy("bogus"));
    }

    [Fact]
    public void RepeatedAddKeepsOneRegistrationAndMissingSectionThrowsOnResolve()
    {
        var configuration = Config();
        var services = new ServiceCollection().AddValkey(configuration).AddValkey(configuration);
        Assert.Single(services, d => d.ServiceType == typeof(IConnectionMultiplexer));

        using var provider = Resolve(configuration, new());
        // Config() has no ValkeyClient section, and the failure appears only when resolving, not
        // when AddValkey runs.
        Assert.Throws<InvalidOperationException>(() => provider.GetRequiredService<IConnectionMultiplexer>());
    }

    /// <summary>
    /// Acts as both provider and logger, returning itself for every category so all entries share
    /// one queue.
    /// </summary>
    private sealed class RecordingLogger : ILoggerProvider, ILogger
    {
        /// <summary>
        /// Concurrent because lost and restored are logged from worker threads while the test polls
        /// EventIds.
        /// </summary>
        private readonly ConcurrentQueue<int> eventIds = new();
        public int[] EventIds => eventIds.ToArray();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            eventIds.Enqueue(eventId.Id);
        public void Dispose() { }
    }
}
