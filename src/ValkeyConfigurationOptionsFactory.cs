/*
 * Builds a StackExchange.Redis ConfigurationOptions from the required "ValkeyClient" configuration
 * section. Endpoints are added first. Each scalar setting then replaces the library default only
 * when its key is present. A reconnect retry policy is picked last, by name. The result is handed
 * straight to ConnectionMultiplexer.Connect by the DI registration.
 */
using Microsoft.Extensions.Configuration;
using StackExchange.Redis;

namespace Elladex.Valkey;

internal static class ValkeyConfigurationOptionsFactory
{
    private const string SectionName = "ValkeyClient";

    public static ConfigurationOptions Create(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // GetRequiredSection throws InvalidOperationException when the section is absent or empty,
        // so a missing configuration fails at this point rather than at connect time.
        var section = configuration.GetRequiredSection(SectionName);
        var options = new ConfigurationOptions();

        ApplyEndpoints(section, options);

        // A nullable GetValue yields null for an absent key, and the `??` then keeps the default
        // already on the fresh options instead of forcing false or 0. For example, with no
        // "AsyncTimeout" key the expression gives null, and AsyncTimeout stays at its library
        // default.
        options.AbortOnConnectFail = section.GetValue<bool?>("AbortOnConnectFail") ?? options.AbortOnConnectFail;
        options.AllowAdmin = section.GetValue<bool?>("AllowAdmin") ?? options.AllowAdmin;
        options.AsyncTimeout = section.GetValue<int?>("AsyncTimeout") ?? options.AsyncTimeout;
        options.ClientName = section["ClientName"] ?? options.ClientName;
        options.ConnectRetry = section.GetValue<int?>("ConnectRetry") ?? options.ConnectRetry;
        options.ConnectTimeout = section.GetValue<int?>("ConnectTimeout") ?? options.ConnectTimeout;
        options.DefaultDatabase = section.GetValue<int?>("DefaultDatabase") ?? options.DefaultDatabase;
        options.KeepAlive = section.GetValue<int?>("KeepAlive") ?? options.KeepAlive;
        options.Password = section["Password"] ?? options.Password;
        options.ServiceName = section["ServiceName"] ?? options.ServiceName;
        options.Ssl = section.GetValue<bool?>("Ssl") ?? options.Ssl;
        options.SyncTimeout = section.GetValue<int?>("SyncTimeout") ?? options.SyncTimeout;

        ApplyReconnectRetryPolicy(section, options);

        return options;
    }

    private static void ApplyEndpoints(IConfigurationSection section, ConfigurationOptions options)
    {
        // Endpoints are read as array children (Endpoints:0, Endpoints:1, …). Blank or valueless
        // entries are skipped. Each remaining string is parsed by EndPoints.Add as host or
        // host:port.
        foreach (string endpoint in section.GetSection("Endpoints").GetChildren().Select(e => e.Value))
        {
            if (!string.IsNullOrWhiteSpace(endpoint))
            {
                options.EndPoints.Add(endpoint);
            }
        }
    }

    private static void ApplyReconnectRetryPolicy(IConfigurationSection section, ConfigurationOptions options)
    {
        // Matching is case-insensitive, so "Linear" selects LinearRetry with a 5000 ms interval.
        // Any unrecognised or absent value keeps the existing default policy.
        options.ReconnectRetryPolicy = section["ReconnectRetryPolicy"]?.ToLowerInvariant() switch
        {
            "exponential" => new ExponentialRetry(5000),
            "linear" => new LinearRetry(5000),
            _ => options.ReconnectRetryPolicy
        };
    }
}
