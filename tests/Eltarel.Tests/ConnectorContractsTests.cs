/*
 * Tests check the gateway connector contracts: message envelopes and their payloads must survive a
 * JSON round trip with `ConnectorJson.Options`, and the catalogue must build launch arguments for
 * each product. `Envelope` serializes a payload into the envelope, and `RoundTrip` writes the
 * envelope out, reads it back and returns the payload as the requested type. The last test fixes
 * the exact JSON text the options produce and read.
 */
using System.Text.Json;
using Eltarel.McpGateway.Contracts.Operations;
using Eltarel.McpGateway.Contracts.WebSockets;

namespace Eltarel.Tests;

public class ConnectorContractsTests
{
    /// <summary>
    /// A fixed timestamp keeps the serialized text exact.
    /// </summary>
    private static readonly DateTimeOffset Timestamp = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Serializes the payload by its runtime type, so properties of the concrete record are all
    /// written.
    /// </summary>
    private static ConnectorEnvelope Envelope(string messageType, object? payload = null, ConnectorError? error = null) => new()
    {
        ProtocolVersion = ConnectorProtocol.Version,
        MessageId = "m1",
        MessageType = messageType,
        Timestamp = Timestamp,
        Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, payload.GetType(), ConnectorJson.Options),
        Error = error,
    };

    // Writes the envelope as text, reads it back, checks it is unchanged and reads the payload into T.
    private static T? RoundTrip<T>(ConnectorEnvelope envelope)
    {
        var json = JsonSerializer.Serialize(envelope, ConnectorJson.Options);
        var back = JsonSerializer.Deserialize<ConnectorEnvelope>(json, ConnectorJson.Options)!;
        // `JsonElement` has no value equality, so the envelopes are compared with the payload set
        // to null, and the payload is checked after it is read back.
        Assert.Equal(envelope with { Payload = null }, back with { Payload = null });
        // An envelope without a payload, such as an error message, returns the default of T.
        return back.Payload is { } payload ? payload.Deserialize<T>(ConnectorJson.Options) : default;
    }

    /// <summary>
    /// The null-forgiving operator assumes every name used in these tests is in the catalogue.
    /// </summary>
    private static ArtCraftProduct Product(string name) => ArtCraftCatalogue.Find(name)!;

    [Fact]
    public void Job15_ConnectorMessagesRoundTripWithConnectorJsonOptions()
    {
        var item = new ConnectorInventoryItem("PhotoCraft", ConnectorInventoryItem.ArtCraftKind, "Image editing")
        {
            Installed = true,
            McpAvailable = false,
            Version = "2.1",
        };
        var hello = RoundTrip<ConnectorHello>(Envelope(ConnectorMessageTypes.Hello,
            new ConnectorHello { MachineName = "studio", Capabilities = ["operations"], Inventory = [item] }))!;
        Assert.Equal(("studio", "operations"), (hello.MachineName, Assert.Single(hello.Capabilities)));
        Assert.Equal(item, Assert.Single(hello.Inventory!));

        var welcome = new ConnectorWelcome
        {
            ConnectionId = "c1",
            TenantId = "t1",
            TenantCode = "acme",
            ConnectorId = "k1",
            ServerTime = Timestamp,
            HeartbeatIntervalSeconds = 15,
            MaximumMessageSize = 65536,
            AcceptedCapabilities = ["operations"],
        };
        var welcomeBack = RoundTrip<ConnectorWelcome>(Envelope(ConnectorMessageTypes.Welcome, welcome))!;
        // Collections in records compare by reference, so the list is copied back before comparing
        // the record and then compared by its items.
        Assert.Equal(welcome, welcomeBack with { AcceptedCapabilities = welcome.AcceptedCapabilities });
        Assert.Equal(welcome.AcceptedCapabilities, welcomeBack.AcceptedCapabilities);

        RoundTrip<object>(Envelope(ConnectorMessageTypes.OperationError,
            error: new ConnectorError { Code = "busy", Message = "Try later", Retryable = true }));

        var request = new OperationRequest
        {
            Operation = "photocraft.open",
            Arguments = JsonSerializer.SerializeToElement(new { path = "a.psd" }),
            TimeoutSeconds = 90,
        };
        var requestBack = RoundTrip<OperationRequest>(Envelope(ConnectorMessageTypes.OperationRequest, request))!;
        // Arguments is a `JsonElement`, so it is compared through its raw text instead.
        Assert.Equal(request with { Arguments = null }, requestBack with { Arguments = null });
        Assert.Equal("""{"path":"a.psd"}""", requestBack.Arguments?.GetRawText());

        var result = new OperationResult { Success = false, ErrorCode = "timeout", ErrorMessage = "No reply" };
        Assert.Equal(result, RoundTrip<OperationResult>(Envelope(ConnectorMessageTypes.OperationResponse, result)));
    }

    [Fact]
    public void Job16_FindIgnoresCaseAndLiveArgumentsUseTheBridgeFlagAndDefaultAddress()
    {
        // Catalogue lookup ignores case, and an unknown name returns null.
        Assert.Equal("PhotoCraft", ArtCraftCatalogue.Find("pHOTOcRAFT")?.Name);
        Assert.Null(ArtCraftCatalogue.Find("NoSuchCraft"));
        // Live mode adds the bridge flag with the product's default loopback address.
        Assert.Equal(["mcp", "--bridge", "127.0.0.1:9876"], Product("filmcraft").BuildArguments(live: true));
    }

    [Fact]
    public void BuildArguments_AllowsOnlyLoopbackBridgesAndPassesRootsTokenAndHeadlessPerProduct()
    {
        var photo = Product("PhotoCraft");
        // These are refused: a non-loopback host, port 0, a port above 65535 and an address with a
        // path.
        foreach (var address in new[] { "192.168.1.5:7878", "0", "70000", "127.0.0.1:7878/mcp" })
        {
            Assert.Throws<ArgumentException>(() => photo.BuildArguments(live: true, address: address));
        }

        foreach (var address in new[] { "7000", "127.0.0.1:7000", "localhost:7000" })
        {
            Assert.Equal(["mcp", "--bridge", address], photo.BuildArguments(live: true, address: address));
        }

        // This product has no live bridge, so live mode is refused.
        Assert.Throws<ArgumentException>(() => Product("PdfCraft").BuildArguments(live: true, address: "127.0.0.1:7000"));

        // Products name their file roots with different flags. The second one takes a single root
        // and ignores the write root.
        Assert.Equal(["mcp", "--automation-read-root", "/in", "--automation-write-root", "/out"],
            Product("WordCraft").BuildArguments(readRoot: "/in", writeRoot: "/out"));
        Assert.Equal(["mcp", "--root", "/in"], Product("PdfCraft").BuildArguments(readRoot: "/in", writeRoot: "/out"));

        // The token file is only passed in live mode, and this product ignores it even then.
        Assert.Equal(["mcp", "--bridge", "127.0.0.1:7878", "--control-token-file", "/t"],
            photo.BuildArguments(live: true, tokenFile: "/t"));
        Assert.Equal(["mcp"], photo.BuildArguments(tokenFile: "/t"));
        Assert.Equal(["mcp", "--bridge", "127.0.0.1:9876"], Product("FilmCraft").BuildArguments(live: true, tokenFile: "/t"));

        // This product runs headless outside live mode and uses a connect flag with its own
        // address when live.
        Assert.Equal(["mcp", "--headless"], Product("VectorCraft").BuildArguments());
        Assert.Equal(["mcp", "--connect", "127.0.0.1:7979"], Product("VectorCraft").BuildArguments(live: true));
    }

    [Fact]
    public void ConnectorJson_WritesCamelCaseWithoutNullsAndReadsAnyCase()
    {
        var envelope = Envelope(ConnectorMessageTypes.OperationError,
            error: new ConnectorError { Code = "busy", Message = "Try later", Retryable = true });
        // Names are written in camel case, the null payload is left out and the timestamp keeps
        // its offset.
        Assert.Equal(
            """{"protocolVersion":"1.0","messageId":"m1","messageType":"operation.error","timestamp":"2025-01-01T12:00:00+00:00","error":{"code":"busy","message":"Try later","retryable":true}}""",
            JsonSerializer.Serialize(envelope, ConnectorJson.Options));

        // Reading matches property names without regard to case.
        Assert.Equal(new ConnectorError { Code = "busy", Message = "Try later", Retryable = true },
            JsonSerializer.Deserialize<ConnectorError>("""{"CODE":"busy","Message":"Try later","RETRYABLE":true}""", ConnectorJson.Options));

        var request = JsonSerializer.Deserialize<OperationRequest>("""{"Operation":"scan"}""", ConnectorJson.Options)!;
        // A request without a timeout reads back with 30 seconds.
        Assert.Equal(("scan", 30), (request.Operation, request.TimeoutSeconds));
    }
}
