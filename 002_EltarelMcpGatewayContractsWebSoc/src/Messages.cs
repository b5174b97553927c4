/*
 * Defines the records sent as JSON between the gateway and connectors, along with one shared set
 * of serializer options. Each `ConnectorEnvelope` carries routing metadata, an optional raw
 * payload and an optional `ConnectorError`. `ConnectorHello` describes a connecting agent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Eltarel.McpGateway.Contracts.WebSockets;

public sealed record ConnectorEnvelope
{
    public required string ProtocolVersion { get; init; }
    public required string MessageId { get; init; }
    public string? CorrelationId { get; init; }
    public required string MessageType { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    /// <summary>
    /// The payload stays an untyped `JsonElement`, so the envelope can be read before `MessageType`
    /// decides what the payload is parsed into.
    /// </summary>
    public JsonElement? Payload { get; init; }
    public ConnectorError? Error { get; init; }
}

public sealed record ConnectorHello
{
    public string? AgentVersion { get; init; }
    public string? MachineName { get; init; }
    public string? OperatingSystem { get; init; }
    public string? InstanceId { get; init; }
    /// <summary>
    /// Missing capabilities give an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ConnectorInventoryItem>? Inventory { get; init; }
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }
}

public sealed record ConnectorError
{
    public required string Code { get; init; }
    public required string Message { get; init; }
    public bool Retryable { get; init; }
}

public static class ConnectorJson
{
    /// <summary>
    /// A single options instance is created once and shared by every caller.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };
}
