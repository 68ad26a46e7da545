/*
 * Shape of one JSON line from the pipe. Exception is read only for unexpected-failure events.
 */
namespace TelemetryHost;

internal record TelemetryRequest(string EventName, Dictionary<string, string>? Properties, TelemetryException? Exception);

internal record TelemetryException(string ExceptionType, string ExceptionMessage, string ExceptionStackTrace);
