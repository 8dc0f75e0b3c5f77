/*
 * Registers a single IConnectionMultiplexer that is built lazily on first resolution. It reads
 * options through the factory, connects synchronously and logs the first endpoint with its server
 * version. It also attaches handlers that log connection loss and restoration. Because
 * TryAddSingleton is used, any earlier IConnectionMultiplexer registration wins and this one is
 * skipped.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using System.Net;

namespace Elladex.Valkey;

public static class ValkeyExtensions
{
    public static IServiceCollection AddValkey(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        services.TryAddSingleton<IConnectionMultiplexer>(sp =>
        {
            var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
            var logger = loggerFactory.CreateLogger(typeof(ValkeyExtensions).FullName);

            var options = ValkeyConfigurationOptionsFactory.Create(configuration);
            // Connect blocks the resolving thread. If it throws, for example when
            // AbortOnConnectFail is true and no server answers, resolution fails and no instance
            // is cached.
            var connectionMultiplexer = ConnectionMultiplexer.Connect(options);

            (string endpoint, string version) = GetConnectionInfo(connectionMultiplexer);
            Events.ValkeyConnected(logger, endpoint, version);

            // The handlers are attached after the initial connect, so they report only later
            // failures and restorations. The captured logger lives as long as the multiplexer
            // does.
            connectionMultiplexer.ConnectionFailed += (_, args) =>
                Events.ValkeyConnectionLost(logger, args.ConnectionType, args.FailureType);

            connectionMultiplexer.ConnectionRestored += (_, args) =>
                Events.ValkeyConnectionRestored(logger, args.ConnectionType);

            return connectionMultiplexer;
        });

        return services;
    }

    private static (string endpoint, string version) GetConnectionInfo(IConnectionMultiplexer connectionMultiplexer)
    {
        // Only the first endpoint is reported. First() throws if the multiplexer returns no
        // endpoints.
        EndPoint endpoint = connectionMultiplexer.GetEndPoints().First();
        IServer server = connectionMultiplexer.GetServer(endpoint);

        return (endpoint.ToString(), server.Version.ToString());
    }
}
