/*
 * Builds a connector hello and an operation request, wraps each in an envelope, prints the JSON
 * and then reads both back to print their fields. Reading back takes two steps: first the
 * envelope, then its payload as the message type named in the envelope. The last part prints the
 * command line that the PhotoCraft catalogue entry builds from its roots and token file. The local
 * function Envelope at the bottom captures options and timestamp from the top, so both are set
 * before its first use.
 */
using System.Globalization;
using System.Text.Json;
using Eltarel.McpGateway.Contracts.Operations;
using Eltarel.McpGateway.Contracts.WebSockets;

var options = ConnectorJson.Options;
// A fixed timestamp makes every run print the same envelopes.
var timestamp = new DateTimeOffset(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

// A hello announcing one inventory item per ArtCraft product.
var hello = new ConnectorHello
{
    AgentVersion = "1.0.0",
    MachineName = "studio-01",
    Capabilities = ["operations"],
    Inventory = ArtCraftCatalogue.Products
        .Select(product => new ConnectorInventoryItem(product.Name, ConnectorInventoryItem.ArtCraftKind, product.Category))
        .ToList(),
};
// The hello is turned into a JsonElement first, so the envelope carries it as nested JSON and not
// as a quoted string.
var helloJson = Envelope("msg-1", ConnectorMessageTypes.Hello, JsonSerializer.SerializeToElement(hello, options));

var request = new OperationRequest
{
    Operation = "photocraft.open",
    Arguments = JsonSerializer.SerializeToElement(new { path = "C:/art/poster.psd" }, options),
};
var requestJson = Envelope("msg-2", ConnectorMessageTypes.OperationRequest, JsonSerializer.SerializeToElement(request, options));

Console.WriteLine(helloJson);
Console.WriteLine(requestJson);

// Read both back with the same options; the payload is raw JSON until read into its type.
var helloEnvelope = JsonSerializer.Deserialize<ConnectorEnvelope>(helloJson, options)!;
// The payload is a nullable JsonElement, so .Value unwraps it; it is read with the same options it
// was written with.
var helloBack = helloEnvelope.Payload!.Value.Deserialize<ConnectorHello>(options)!;
Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
    $"{helloEnvelope.MessageType} v{helloEnvelope.ProtocolVersion} at {helloEnvelope.Timestamp:O}: {helloBack.MachineName}, {helloBack.Inventory!.Count} inventory items"));
foreach (var item in helloBack.Inventory)
{
    Console.WriteLine($"  {item.Kind} {item.Name} ({item.Detail})");
}

var requestEnvelope = JsonSerializer.Deserialize<ConnectorEnvelope>(requestJson, options)!;
var requestBack = requestEnvelope.Payload!.Value.Deserialize<OperationRequest>(options)!;
// TimeoutSeconds was never set on the request, so this prints whatever default the type gives it.
Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
    $"{requestEnvelope.MessageType}: {requestBack.Operation} {requestBack.Arguments} timeout {requestBack.TimeoutSeconds}s"));

// Find returns null for a name it does not know; the ! assumes PhotoCraft is in the catalogue.
var photoCraft = ArtCraftCatalogue.Find("PhotoCraft")!;
var arguments = photoCraft.BuildArguments(
    live: true,
    readRoot: "C:/art",
    writeRoot: "C:/art/out",
    tokenFile: "C:/art/token.txt");
Console.WriteLine($"{photoCraft.Id} {string.Join(' ', arguments)}");

// Every message travels in an envelope that names its type; the payload is the message itself.
string Envelope(string messageId, string messageType, JsonElement payload) => JsonSerializer.Serialize(new ConnectorEnvelope
{
    ProtocolVersion = ConnectorProtocol.Version,
    MessageId = messageId,
    MessageType = messageType,
    Timestamp = timestamp,
    Payload = payload,
}, options);
