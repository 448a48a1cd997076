/*
 * Runs the built program under mono as a child process on a chosen port, and plays the browser
 * side of its native-messaging pipe. A background thread reads length-framed JSON from the
 * program's standard output into Received and writes echoes or fixed answers back to its standard
 * input. The constructor blocks until the program sends set-port, and takes Port from that
 * message. Call and Text reach the program over HTTP on that port, and Next takes the program's
 * messages from the queue by name. Dispose kills the process and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

// Plays the browser: starts a copy of the built exe under mono with pipes, as the browser starts it,
// and answers its native messages as the extension does, echoing each relayed command.
public class Host : IDisposable
{
    /// <summary>
    /// The exe folder comes from an assembly metadata attribute keyed "ExeFolder". If that
    /// attribute is missing, First throws and Host's type initializer fails.
    /// </summary>
    private static readonly string Built = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(each => "ExeFolder" == each.Key).Value;
    /// <summary>
    /// The JSON string sent back for capture-visible-tab: a PNG data URL that McpTests expects to
    /// see split into a mime type and base64 data.
    /// </summary>
    public const string Screenshot = "\"data:image/png;base64,iVBORw0KGgo=\"";

    public readonly string Folder;
    public readonly Process Process;
    public readonly int Port;
    /// <summary>
    /// Every message from the program, in arrival order. Listen adds to it and Next takes from it.
    /// It is closed when standard output ends, after which TryTake returns false at once.
    /// </summary>
    public readonly BlockingCollection<JsonNode> Received = new BlockingCollection<JsonNode>();
    private readonly StringBuilder _errors = new StringBuilder();
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    // A new copy of the build unless a folder is given: the first-run marker and ports-in-use.log live beside the exe.
    public Host(int port, string folder = null)
    {
        Folder = folder;
        if (null == Folder)
        {
            Folder = Directory.CreateTempSubdirectory("gpal-").FullName;
            // The first-run marker and the .log files are left behind, so a new copy starts as on
            // its first run with no ports record.
            foreach (string file in Directory.GetFiles(Built).Where(each => !each.EndsWith(".firstrun_notified") && !each.EndsWith(".log")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
        }
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Folder, "GPALRestAPI.exe")}\" {port}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.Environment["ANTKEY"] = "key-for-tests";
        Process = Process.Start(start);
        // Error lines arrive on another thread, so they are gathered under a lock. StartTests
        // reads them through Errors.
        Process.ErrorDataReceived += (_, line) => { lock (_errors) _errors.AppendLine(line.Data); };
        Process.BeginErrorReadLine();
        new Thread(Listen) { IsBackground = true }.Start();
        // The port comes from the program's message, so it can differ from the one asked for;
        // StartTests gets 3511 when 3510 is taken.
        Port = (int)Next("set-port")["data"]["port"];
    }

    public string Errors { get { lock (_errors) return _errors.ToString(); } }

    private void Listen()
    {
        Stream from = Process.StandardOutput.BaseStream;
        byte[] head = new byte[4];
        // Each frame is a 4-byte length in the machine's byte order followed by that many bytes of
        // UTF-8 JSON. A 22-byte body is preceded by 16 00 00 00 on a little-endian machine. A
        // short read means end of stream, which ends the loop.
        while (4 == from.ReadAtLeast(head, 4, false))
        {
            byte[] body = new byte[BitConverter.ToInt32(head)];
            if (body.Length != from.ReadAtLeast(body, body.Length, false)) break;
            JsonNode message = JsonNode.Parse(body);
            Received.Add(message);
            string name = (string)message["message"];
            // set-port and upload get no reply. Every other message is echoed whole, except
            // capture-visible-tab, which gets Screenshot.
            if ("set-port" != name && "upload" != name)
            {
                Send("capture-visible-tab" == name ? Screenshot : message.ToJsonString());
            }
        }
        Received.CompleteAdding();
    }

    public void Send(string json)
    {
        byte[] data = Encoding.UTF8.GetBytes(json);
        Stream to = Process.StandardInput.BaseStream;
        // Uses the same length framing as Listen. The flush makes the frame reach the program at
        // once.
        to.Write(BitConverter.GetBytes(data.Length));
        to.Write(data);
        to.Flush();
    }

    // The next message of that name the program sent, passing over the others.
    public JsonNode Next(string name)
    {
        // Waits up to 20 seconds for each message. Messages of other names are consumed and
        // dropped, so a later Next cannot find them.
        while (Received.TryTake(out JsonNode message, 20000))
        {
            if (name == (string)message["message"]) return message;
        }
        throw new TimeoutException("no [" + name + "] message");
    }

    public HttpResponseMessage Call(string path, string body = null, string origin = null)
    {
        // A body makes the request a POST with JSON content; without one it is a GET.
        var request = new HttpRequestMessage(null == body ? HttpMethod.Get : HttpMethod.Post, $"http://localhost:{Port}/{path}");
        if (null != body) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (null != origin) request.Headers.Add("Origin", origin);
        return _http.Send(request);
    }

    public string Text(string path, string body = null) => Call(path, body).Content.ReadAsStringAsync().Result;

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the process has already exited. The folder is
        // deleted even if it was passed in, and an IOException there is ignored.
        try { if (!Process.HasExited) Process.Kill(); } catch (InvalidOperationException) { }
        Process.WaitForExit(5000);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

// The instance that a class of tests shares.
public sealed class Server : Host
{
    /// <summary>
    /// xUnit makes one instance per test class that asks for it, so ApiTests and McpTests each
    /// start a program on 3530. They run one after the other because parallel runs are turned off.
    /// </summary>
    public Server() : base(3530) { }
}
