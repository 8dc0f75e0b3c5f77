/*
 * Defines source-generated logging methods for three Valkey connection events. Each method is
 * bound to a public event ID constant. Lost connections log at Critical level, while restored and
 * initial connections log at Information level. The DI registration in ValkeyExtensions calls
 * ValkeyConnected after connecting and the other two from multiplexer event handlers.
 */
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Elladex.Valkey;

public static partial class Events
{
    /// <summary>
    /// The IDs are public constants so that log filters and tests can match these events by number
    /// without depending on the message text.
    /// </summary>
    public const int ValkeyConnectionLostId = 50023;
    public const int ValkeyConnectionRestoredId = 50024;
    public const int ValkeyConnectedId = 50025;

    [LoggerMessage(
        EventId = ValkeyConnectionLostId,
        Level = LogLevel.Critical,
        Message = "Соединение с Valkey потеряно. Тип соединения: '{connectionType}', Тип ошибки: '{failureType}'")]
    public static partial void ValkeyConnectionLost(ILogger logger, ConnectionType connectionType, ConnectionFailureType failureType);

    [LoggerMessage(
        EventId = ValkeyConnectionRestoredId,
        Level = LogLevel.Information,
        Message = "Соединение с Valkey восстановлено. Тип соединения: '{connectionType}'")]
    public static partial void ValkeyConnectionRestored(ILogger logger, ConnectionType connectionType);

    [LoggerMessage(
        EventId = ValkeyConnectedId,
        Level = LogLevel.Information,
        Message = "Соединение с Valkey установлено. Адрес: '{endpoint}', Версия: '{version}'")]
    public static partial void ValkeyConnected(ILogger logger, string endpoint, string version);
}
