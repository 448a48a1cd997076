/*
 * Tests the program's JSON-RPC endpoint at /mcp through the shared Server fixture. Rpc wraps a
 * method and raw JSON params in a request with id 7, posts it, and parses the reply. The
 * assertions cover version negotiation, the tool list, tool calls relayed through Host's echo, and
 * the HTTP status or error code for foreign origins, notifications and malformed calls.
 */
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using Xunit;

public class McpTests : IClassFixture<Server>
{
    private readonly Host _host;

    public McpTests(Server host) { _host = host; }

    private JsonNode Rpc(string method, string parameters = "{}") =>
        JsonNode.Parse(_host.Text("mcp", $"{{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"{method}\",\"params\":{parameters}}}"));

    [Fact]
    public void InitializeNegotiatesTheVersion()
    {
        Assert.Equal("2025-03-26", (string)Rpc("initialize", "{\"protocolVersion\":\"2025-03-26\"}")["result"]["protocolVersion"]);
        // A protocol version the program supports is echoed back; an unknown one is answered with
        // "2025-06-18".
        Assert.Equal("2025-06-18", (string)Rpc("initialize", "{\"protocolVersion\":\"1999-01-01\"}")["result"]["protocolVersion"]);
        Assert.NotNull(Rpc("ping")["result"]);
    }

    [Fact]
    public void ToolsAreTheExtensionsCommands()
    {
        var tools = Rpc("tools/list")["result"]["tools"].AsArray();
        var names = tools.Select(each => (string)each["name"]).ToList();
        Assert.Contains("goto", names);
        // Only relayed commands are tools, so commands the program answers itself, such as status
        // and get-access-token, are left out. A tool with no required arguments has no "required"
        // array at all.
        Assert.DoesNotContain("status", names);
        Assert.DoesNotContain("get-access-token", names);
        Assert.Equal("url", (string)tools.First(each => "goto" == (string)each["name"])["inputSchema"]["required"][0]);
        Assert.Null(tools.First(each => "get-page-source" == (string)each["name"])["inputSchema"]["required"]);
    }

    [Fact]
    public void ToolCallsAreRelayedToTheExtension()
    {
        JsonNode text = Rpc("tools/call", "{\"name\":\"left-click\",\"arguments\":{\"css\":\"#go\"}}")["result"];
        Assert.False((bool)text["isError"]);
        Assert.Equal("#go", (string)JsonNode.Parse((string)text["content"][0]["text"])["data"]["css"]);
        // Arguments reach the extension unchanged, including the "&" in "a&b".
        JsonNode onlyGet = Rpc("tools/call", "{\"name\":\"get-current-url\",\"arguments\":{\"tab\":\"a&b\"}}")["result"];
        Assert.Equal("a&b", (string)JsonNode.Parse((string)onlyGet["content"][0]["text"])["data"]["tab"]);

        // Host answers with its Screenshot data URL, which the program turns into an image item
        // holding the mime type and the base64 part after the comma.
        JsonNode image = Rpc("tools/call", "{\"name\":\"capture-visible-tab\"}")["result"]["content"][0];
        Assert.Equal("image", (string)image["type"]);
        Assert.Equal("image/png", (string)image["mimeType"]);
        Assert.Equal("iVBORw0KGgo=", (string)image["data"]);

        // An unknown tool is reported inside a result with isError true, not as a JSON-RPC error.
        Assert.True((bool)Rpc("tools/call", "{\"name\":\"no-such-tool\"}")["result"]["isError"]);
    }

    [Fact]
    public void ForeignOriginsNotificationsAndBadCallsAreAnswered()
    {
        Assert.Equal(HttpStatusCode.Forbidden, _host.Call("mcp", "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}", "http://elsewhere.test").StatusCode);
        // A message without an id is a notification and gets 202 with no reply. The codes -32700
        // and -32601 are JSON-RPC 2.0's parse error and method not found.
        Assert.Equal(HttpStatusCode.Accepted, _host.Call("mcp", "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}").StatusCode);
        Assert.Equal(-32700, (int)JsonNode.Parse(_host.Text("mcp", "not json"))["error"]["code"]);
        Assert.Equal(-32601, (int)Rpc("no/such/method")["error"]["code"]);
    }
}
