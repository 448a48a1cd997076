/*
 * Tests the running program over HTTP through the Server fixture shared by the class. Some
 * commands are answered by the program itself: status, the environment key, the access code,
 * openlan, the process id, help and the controller page. The others are relayed to the extension.
 * Host stands in for the extension and echoes each relayed message, so a test reads its own
 * command name and data back in the answer. Uploads are not echoed, so the tests take them from
 * the message queue with Next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

public class ApiTests : IClassFixture<Server>
{
    private readonly Host _host;

    public ApiTests(Server host) { _host = host; }

    [Fact]
    public void StatusSaysTheServerIsRunning()
    {
        Assert.Equal("Server is running", _host.Text("status"));
    }

    [Fact]
    public void OtherCommandsAreRelayedToTheExtensionAndItsAnswerReturned()
    {
        // An echoed answer carries the command as "message" and the posted body or the query
        // parameters as "data", so the query "css=a%20b" comes back decoded as "a b".
        Assert.Equal("get-current-url", (string)JsonNode.Parse(_host.Text("get-current-url"))["message"]);
        JsonNode posted = JsonNode.Parse(_host.Text("goto", "{\"url\":\"http://example.test/\"}"));
        Assert.Equal("goto", (string)posted["message"]);
        Assert.Equal("http://example.test/", (string)posted["data"]["url"]);
        Assert.Equal("a b", (string)JsonNode.Parse(_host.Text("get-page-source?css=a%20b"))["data"]["css"]);

        // The controller page's own origin may send commands; a page of another site may not.
        Assert.Equal(HttpStatusCode.OK, _host.Call("goto", "{\"url\":\"http://example.test/\"}", $"http://localhost:{_host.Port}").StatusCode);
        // The Origin header is compared with the program's own localhost origin. A page of another
        // site is refused before anything is relayed.
        Assert.Equal(HttpStatusCode.Forbidden, _host.Call("goto", "{\"url\":\"http://example.test/\"}", "http://elsewhere.test").StatusCode);
    }

    [Fact]
    public void UploadHandsTheFileToTheExtension()
    {
        string file = Path.Combine(_host.Folder, "note.txt");
        File.WriteAllText(file, "hello");
        // Host does not answer "upload", so the program's message to the extension is read from
        // the queue. It carries the file's name without its folder, a content type and the file's
        // bytes in base64.
        Assert.Equal(HttpStatusCode.OK, _host.Call("upload", $"{{\"uploadPath\":\"{file}\",\"css\":\"#file\"}}").StatusCode);
        JsonNode data = _host.Next("upload")["data"];
        Assert.Equal("#file", (string)data["css"]);
        Assert.Equal("note.txt", (string)data["path"]);
        Assert.Equal("text/plain", (string)data["contentType"]);
        Assert.Equal("aGVsbG8=", (string)data["content"]);

        // Uploads sent at once reach the extension whole, each in its own message.
        string big = Path.Combine(_host.Folder, "big.bin");
        // 1 << 22 is 4,194,304 zero bytes, so eight calls put about 32 MiB through the pipe at
        // once.
        File.WriteAllBytes(big, new byte[1 << 22]);
        var sent = Enumerable.Range(0, 8) // each on a thread of its own, so that they are all sent at once
            .Select(_ => Task.Factory.StartNew(() => _host.Call("upload", $"{{\"uploadPath\":\"{big}\"}}"), TaskCreationOptions.LongRunning)).ToArray();
        // Next is called once per upload. Each message must arrive whole and separate, or Host's
        // reader would parse a broken body or the decoded length would differ from 4,194,304.
        for (int each = 0; each < sent.Length; each++)
        {
            Assert.Equal(1 << 22, Convert.FromBase64String((string)_host.Next("upload")["data"]["content"]).Length);
        }
        // Result blocks until each HTTP call has finished, which is only checked after all eight
        // messages have been drained.
        Assert.All(sent, each => Assert.Equal(HttpStatusCode.OK, each.Result.StatusCode));

        // A path to no file and a body that is not JSON both give 400 rather than being relayed.
        Assert.Equal(HttpStatusCode.BadRequest, _host.Call("upload", "{\"uploadPath\":\"/no/such/file\"}").StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, _host.Call("upload", "{not json").StatusCode);
    }

    [Fact]
    public void EnvKeysComeFromTheEnvironment()
    {
        // Host's constructor puts this value in the program's ANTKEY environment variable.
        Assert.Equal("key-for-tests", _host.Text("ANTKEY"));

        // A client of another address, as one on the LAN is, gets no key.
        IPAddress lan = LanAddresses().FirstOrDefault();
        // With no up, non-loopback IPv4 address on the machine, the second half is skipped and the
        // test passes.
        if (null == lan) return;
        var fromElsewhere = new SocketsHttpHandler
        {
            ConnectCallback = async (context, token) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
                await socket.ConnectAsync(context.DnsEndPoint, token);
                return new NetworkStream(socket, true);
            },
        };
        using var client = new HttpClient(fromElsewhere);
        Assert.Equal(HttpStatusCode.Forbidden, client.GetAsync($"http://{lan}:{_host.Port}/ANTKEY").Result.StatusCode);
    }

    /// <summary>
    /// IPv4 unicast addresses of every interface that is up and not a loopback, excluding loopback
    /// addresses.
    /// </summary>
    private static IEnumerable<IPAddress> LanAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(each => OperationalStatus.Up == each.OperationalStatus && NetworkInterfaceType.Loopback != each.NetworkInterfaceType)
        .SelectMany(each => each.GetIPProperties().UnicastAddresses)
        .Select(each => each.Address).Where(each => AddressFamily.InterNetwork == each.AddressFamily && !IPAddress.IsLoopback(each));

    [Fact]
    public void AnAccessCodeIsHandedOverOnce()
    {
        // The code is URL-decoded on arrival: "abc%2F1" is held as "abc/1".
        Assert.Equal(HttpStatusCode.OK, _host.Call("access-token?code=abc%2F1&scope=mail").StatusCode);
        JsonNode held = JsonNode.Parse(_host.Text("get-access-token"));
        Assert.Equal("abc/1", (string)held["code"]);
        Assert.Equal("mail", (string)held["scope"]);
        // A second read gives an empty code, so a code is handed out only once.
        Assert.Equal("", (string)JsonNode.Parse(_host.Text("get-access-token"))["code"]);
    }

    [Fact]
    public void OpenLanGivesTheNetshCommandsForThePort()
    {
        var lan = LanAddresses();
        var answer = _host.Call("openlan");
        // With no LAN address the program answers 404. Otherwise the answer uses the first address
        // the same enumeration yields.
        if (!lan.Any())
        {
            Assert.Equal(HttpStatusCode.NotFound, answer.StatusCode);
            return;
        }
        string commands = answer.Content.ReadAsStringAsync().Result;
        Assert.Contains($"netsh http add urlacl url=http://{lan.First()}:{_host.Port}/ user=Everyone", commands);
        Assert.Contains($"localport={_host.Port} profile=private", commands);
    }

    [Fact]
    public void ProcessIdAndDiscourteousPaths()
    {
        Assert.Equal(_host.Process.Id.ToString(), _host.Text("process-id"));
        Assert.Equal(HttpStatusCode.NotFound, _host.Call("robots.txt").StatusCode);
    }

    [Fact]
    public void HelpListsTheCommandsByWhatAnswersThem()
    {
        string help = _host.Text("help");
        // The program's own commands appear under the GPALRestAPI heading, ahead of the OttoMagic
        // heading and the relayed commands below it.
        Assert.True(help.IndexOf("GPALRestAPI commands") < help.IndexOf("GET  /status") && help.IndexOf("GET  /status") < help.IndexOf("OttoMagic commands"));
        Assert.True(help.IndexOf("OttoMagic commands") < help.IndexOf("POST /left-click"));
        Assert.Contains("  uploadPath* - ", help);
        Assert.Contains("  elementId - ", help);
        Assert.Contains("  (Give css or xpath, not both.)", help);
    }

    [Fact]
    public void ControllerServesItsPage()
    {
        var answer = _host.Call("controller");
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        Assert.Equal("text/html", answer.Content.Headers.ContentType.MediaType);
        // The controller page is served as HTML, and its content refers to the openlan command.
        Assert.Contains("openlan", answer.Content.ReadAsStringAsync().Result);
    }
}
