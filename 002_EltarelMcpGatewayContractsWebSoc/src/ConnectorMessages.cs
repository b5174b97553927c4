/*
 * Defines the data contracts for a connector's WebSocket session: protocol identifiers, message
 * type strings, records describing what a connector reports, a welcome record with connection,
 * tenant and limit values, and an operation request and result pair. The types only hold data and
 * enforce no message order or validation.
 */
using System.Text.Json;
using Eltarel.McpGateway.Contracts.Operations;

namespace Eltarel.McpGateway.Contracts.WebSockets
{
    public static class ConnectorProtocol
    {
        public const string Version = "1.0";
        /// <summary>
        /// Const values are copied into callers at compile time, so other assemblies see a changed
        /// value only after they are rebuilt.
        /// </summary>
        public const string SubProtocol = "eltarel-mcp-connector-v1";
    }

    public static class ConnectorMessageTypes
    {
        public const string Hello = "connector.hello";
        public const string Welcome = "connector.welcome";
        public const string Ping = "system.ping";
        public const string Pong = "system.pong";
        public const string OperationRequest = "operation.request";
        public const string OperationResponse = "operation.response";
        public const string OperationError = "operation.error";
        public const string OperationCancel = "operation.cancel";
        public const string ConnectorEvent = "connector.event";
    }

    public sealed record ConnectorInventoryItem(
        string Name,
        string Kind,
        string? Detail = null)
    {
        /// <summary>
        /// These nullable flags keep "not reported" (null) apart from an explicit false.
        /// </summary>
        public bool? Installed { get; init; }
        public bool? McpAvailable { get; init; }

        public string? Version { get; init; }
        public bool? Running { get; init; }
        public string? McpMode { get; init; }
        public string? McpTransport { get; init; }

        /// <summary>
        /// Kind is a plain string, so nothing restricts it to these constants.
        /// </summary>
        public const string ArtCraftKind = "artCraft";
        public const string LocalMcpKind = "localMcp";
        public const string ModelServerKind = "modelServer";
        public const string DatabaseKind = "database";
    }

    public sealed record ConnectorWelcome
    {
        /// <summary>
        /// Every required member must be set in the object initializer, or the code does not
        /// compile.
        /// </summary>
        public required string ConnectionId { get; init; }
        public required string TenantId { get; init; }
        public required string TenantCode { get; init; }
        public required string ConnectorId { get; init; }
        public required DateTimeOffset ServerTime { get; init; }
        public required int HeartbeatIntervalSeconds { get; init; }
        public required int MaximumMessageSize { get; init; }
        public required IReadOnlyList<string> AcceptedCapabilities { get; init; }
    }
}

namespace Eltarel.McpGateway.Contracts.Operations
{
    public sealed record OperationRequest
    {
        public required string Operation { get; init; }
        public JsonElement? Arguments { get; init; }
        /// <summary>
        /// Defaults to 30 when not set; no range check, so zero or negative values pass through
        /// unchanged.
        /// </summary>
        public int TimeoutSeconds { get; init; } = 30;
    }

    public sealed record OperationResult
    {
        /// <summary>
        /// Nothing ties the error fields to Success, so a successful result may still carry them.
        /// </summary>
        public required bool Success { get; init; }
        public JsonElement? Data { get; init; }
        public string? ErrorCode { get; init; }
        public string? ErrorMessage { get; init; }
    }
}
