/*
 * Runs as a browser native-messaging host that also answers HTTP. Main picks a port, starts an
 * HttpListener, records the port in a shared file, announces it to the extension over stdout, then
 * blocks reading length-prefixed messages from stdin until the pipe closes. Some HTTP requests are
 * answered here: status, help, environment keys, the authorization-code hand-off, LAN setup, the
 * ports list and the controller page. Any other path is relayed to the extension one call at a
 * time: RelayToExtension writes a message to stdout and waits for the stdin loop to store the
 * reply in _relayReply and signal _relayAnswered. The /mcp endpoint turns the extension-answered
 * commands listed in openapi.yaml into tools, and runs each tool call through this same server
 * over loopback.
 */
using GPALRestAPI;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.UI.Notifications;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Data.Xml.Dom;
using System.Web;
using System.Collections.Specialized;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace GPALRestAPI
{
    class Program
    {
        /// <summary>
        /// Expiry timer for the pending authorization code. Each /access-token hit disposes the
        /// previous timer and arms a new one, so only the latest code's five-minute window counts.
        /// </summary>
        private static System.Threading.Timer timer;

        /// <summary>
        /// Reads the GuidAttribute of the entry assembly and returns it in upper case. It returns
        /// an empty string when the assembly carries no such attribute.
        /// </summary>
        public static string AssemblyGuid
        {
            get
            {
                object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(GuidAttribute), false);
                if (attributes.Length == 0)
                {
                    return String.Empty;
                }
                return ((GuidAttribute)attributes[0]).Value.ToUpper();
            }
        }
        /// <summary>
        /// Set by PipeIsGone once stdin ends or fails. This ends the ListenForNativeMessages loop,
        /// and it makes a waiting RelayToExtension answer 503 instead of waiting out its timeout.
        /// </summary>
        static bool _pipeClosed = false;
        /// <summary>
        /// Replaced by a new instance on every bind attempt in StartRestServer. It is set to null
        /// by StopServer or after a port fails, and Main checks for null before registering the
        /// port.
        /// </summary>
        static HttpListener listener = new HttpListener();
        static Stream outStream = Console.OpenStandardOutput();
        /// <summary>
        /// Main takes this reader's BaseStream as _stdin; ReadNativeMessage reads the raw frames
        /// from that stream directly.
        /// </summary>
        static BinaryReader reader = new BinaryReader(Console.OpenStandardInput(), Encoding.UTF8, leaveOpen: true);
        static Stream stdout = Console.OpenStandardOutput();
        /// <summary>
        /// Set from the query of /access-token and handed out once by /get-access-token, which then
        /// clears it. The timer also clears it after five minutes.
        /// </summary>
        static string _pendingAuthCode = "";
        static string _pendingAuthScope = "";
        /// <summary>
        /// Kept as a string and defaults to 3000. Main may replace it from the command line, and
        /// StartRestServer overwrites it with each port it tries. It is used for the listener
        /// prefixes, the set-port message, the MCP loopback calls and the ports log.
        /// </summary>
        static string _listenPort = "3000";

        /// <summary>
        /// Both fatal errors and listener-thread failures are appended here, on the user's desktop.
        /// </summary>
        private static readonly string CrashLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "GPALRestApiCrash.log");

        /// <summary>
        /// Shared by every running instance in the same folder; each line has the form "pid:port".
        /// </summary>
        private static readonly string _portsLogPath = Path.Combine(
            Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ports-in-use.log");

        /// <summary>
        /// Both stay null until Main assigns them after StartRestServer. SendPortToExtension
        /// returns early on a null _stdout, so the set-port call inside StartRestServer sends
        /// nothing on the first start, and Main sends it again once the streams are set.
        /// </summary>
        private static Stream _stdin, _stdout;
        /// <summary>
        /// The same id is written under HKCU by RegisterForToasts and passed to
        /// CreateToastNotifier, so toasts carry the registered name and icon.
        /// </summary>
        private const string ToastAppId = "DaltaVo.GPALRestAPI";
        private const uint _O_BINARY = 0x8000;
        /// <summary>
        /// The Win32 ids for the standard input and output handles, as taken by GetStdHandle and
        /// SetStdHandle.
        /// </summary>
        private const int STD_INPUT_HANDLE = -10;
        private const int STD_OUTPUT_HANDLE = -11;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetStdHandle(int nStdHandle, IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetStdHandleMode(IntPtr handle, uint mode);
        /// <summary>
        /// Incremented with Interlocked on every HTTP request. SendPortHandshake stops repeating
        /// its UDP announcement as soon as this is nonzero.
        /// </summary>
        static int _requestsServed = 0;
        /// <summary>
        /// With a send every 400 ms for at most 30 000 ms, the handshake goes out at most about 75
        /// times.
        /// </summary>
        const int HandshakeRepeatForMs = 30000;
        const int HandshakeRepeatEveryMs = 400;

        // One caller at a time reaches the browser: the extension answers each message in turn.
        private static readonly object _relayGate = new object();
        /// <summary>
        /// Serializes writes to stdout so one message's 4-byte length and its body are never split
        /// by another writer. It is separate from _relayGate because /upload writes to stdout
        /// without taking the relay gate.
        /// </summary>
        private static readonly object _stdoutGate = new object();
        /// <summary>
        /// Read by the stdin thread to decide whether an incoming message is a reply. Messages that
        /// arrive while no relay is waiting are dropped, except "die".
        /// </summary>
        private static volatile bool _relayPending = false;
        /// <summary>
        /// Written by the stdin thread before it signals _relayAnswered, and read by the relay
        /// thread only after WaitOne returns.
        /// </summary>
        private static string _relayReply = null;
        private static readonly AutoResetEvent _relayAnswered = new AutoResetEvent(false);
        /// <summary>
        /// Two minutes per relayed command. McpCall gives its loopback HTTP client 5 seconds more,
        /// so that client receives the server's 504 rather than hitting its own timeout first.
        /// </summary>
        private const int RelayTimeoutMs = 120000;

        #region OpenAPI catalog
        // Tags that mark the endpoints this server itself answers, handled directly in HandleAPIRequest.
        private static readonly HashSet<string> RestApiTags = new HashSet<string> { "server-management", "oauth", "env-keys" };
        /// <summary>
        /// The three values of Endpoint.AnsweredBy. An operation's first tag picks the group: tags
        /// in RestApiTags give ByRestApi, OttoMaticTag gives ByOttoMatic, and any other tag, or no
        /// tag at all, gives ByOttoMagic.
        /// </summary>
        private const string ByRestApi = "GPALRestAPI";
        private const string ByOttoMatic = "OttoMatic";
        private const string ByOttoMagic = "OttoMagic";
        private const string OttoMaticTag = "gpal-studio";
        /// <summary>
        /// Bounds the recursion in SchemaOf. A component that refers to itself ends in an empty
        /// object at depth 8 instead of recursing without end.
        /// </summary>
        private const int MaxSchemaDepth = 8;

        /// <summary>
        /// One get or post operation from openapi.yaml. Name is the path without its leading slash,
        /// Method is the lower-case verb, Input is a JSON Schema object, and Rule is the body
        /// component's x-custom-validation text.
        /// </summary>
        private sealed class Endpoint
        {
            public string Name, Method, AnsweredBy, Summary, Description, Rule;
            public JObject Input;
        }

        private static List<Endpoint> _endpoints;
        private static string _helpText;

        // openapi.yaml, trimmed to what the callers need; loaded once, on first use.
        private static List<Endpoint> Endpoints()
        {
            // The YAML is deserialized to a plain object graph, serialized again as
            // JSON-compatible text and parsed into a JObject. Each path then yields one Endpoint
            // per get or post operation. When the file is missing, an empty list is cached, and
            // the help page reports it as not found.
            if (_endpoints == null)
            {
                var list = new List<Endpoint>();
                string file = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "openapi.yaml");
                if (File.Exists(file))
                {
                    // Unquoted scalars such as true or 42 come out as bool and number rather than
                    // string, so a "required: true" flag reads as a JSON boolean after the round
                    // trip.
                    var raw = new DeserializerBuilder().WithAttemptingUnquotedStringTypeDeserialization().Build()
                        .Deserialize<object>(new StringReader(File.ReadAllText(file)));
                    var spec = JObject.Parse(new SerializerBuilder().JsonCompatible().Build().Serialize(raw));
                    var schemas = (spec["components"]?["schemas"] as JObject) ?? new JObject();
                    foreach (JProperty path in ((spec["paths"] as JObject) ?? new JObject()).Properties())
                    {
                        // Only get and post become endpoints; any other key under a path is
                        // ignored.
                        foreach (JProperty verb in ((JObject)path.Value).Properties().Where(each => "get" == each.Name || "post" == each.Name))
                        {
                            var operation = (JObject)verb.Value;
                            string tag = (string)operation["tags"]?.FirstOrDefault() ?? string.Empty;
                            // Only an application/json request body contributes a schema; other
                            // content types leave body null.
                            var body = operation["requestBody"]?["content"]?["application/json"]?["schema"];
                            list.Add(new Endpoint
                            {
                                Name = path.Name.TrimStart('/'),
                                Method = verb.Name,
                                AnsweredBy = RestApiTags.Contains(tag) ? ByRestApi : OttoMaticTag == tag ? ByOttoMatic : ByOttoMagic,
                                Summary = ((string)operation["summary"])?.Trim(),
                                Description = ((string)operation["description"])?.Trim(),
                                Input = InputOf(operation, body, schemas),
                                Rule = (string)Resolve(body, schemas)?["x-custom-validation"],
                            });
                        }
                    }
                }
                _endpoints = list;
            }
            return _endpoints;
        }

        // A POST payload is the component it references; a GET becomes an object of its query parameters.
        private static JObject InputOf(JObject operation, JToken body, JObject schemas)
        {
            // A POST body is expanded through SchemaOf. A GET turns its parameters into
            // properties. For example, [{name:"url", required:true, schema:{type:string}}] gives
            // {properties:{url:{type:"string"}}, required:["url"], type:"object"}. The type is set
            // to object at the end whatever the schema said.
            JObject input = new JObject();
            if (null != body)
            {
                input = SchemaOf(body, schemas, 0);
            }
            else if (operation["parameters"] is JArray parameters)
            {
                var properties = new JObject();
                var required = new JArray();
                foreach (JObject parameter in parameters.OfType<JObject>())
                {
                    JObject property = SchemaOf(parameter["schema"], schemas, 0);
                    if (null != parameter["description"])
                    {
                        property["description"] = ((string)parameter["description"]).Trim();
                    }
                    properties[(string)parameter["name"]] = property;
                    if ((bool?)parameter["required"] ?? false)
                    {
                        // Parameters are required only when they say so explicitly; a missing or
                        // null flag counts as false.
                        required.Add((string)parameter["name"]);
                    }
                }
                input["properties"] = properties;
                // The required array is added only when at least one parameter is required, so
                // optional-only GETs carry no empty array.
                if (0 < required.Count)
                {
                    input["required"] = required;
                }
            }
            input["type"] = "object";
            return input;
        }

        // $ref resolves against the components, since model-context clients cannot follow it themselves.
        private static JToken Resolve(JToken schema, JObject schemas)
        {
            // Uses only the text after the last '/', so "#/components/schemas/Click" looks up
            // "Click". A schema without $ref comes back unchanged, a null schema gives null, and
            // an unknown name also gives null.
            string reference = (string)schema?["$ref"];
            return null == reference ? schema : schemas[reference.Substring(reference.LastIndexOf('/') + 1)];
        }

        /// <summary>
        /// Only these keywords are copied into the trimmed schemas; any others, such as format or
        /// oneOf, are dropped.
        /// </summary>
        private static readonly string[] SchemaKeys = { "type", "description", "enum", "default", "required" };

        /// <summary>
        /// Copies the kept keywords of the resolved schema with DeepClone, so the result shares no
        /// tokens with the parsed spec. It then recurses into properties and items at depth + 1. An
        /// unresolvable schema, or one at MaxSchemaDepth, gives an empty object.
        /// </summary>
        private static JObject SchemaOf(JToken schema, JObject schemas, int depth)
        {
            JObject own = new JObject();
            JObject resolved = Resolve(schema, schemas) as JObject;
            if (null != resolved && MaxSchemaDepth > depth)
            {
                foreach (string keyword in SchemaKeys)
                {
                    if (null != resolved[keyword])
                    {
                        own[keyword] = resolved[keyword].DeepClone();
                    }
                }

                // Descriptions written as YAML block scalars carry a trailing newline; trimming
                // them keeps the help lines and tool descriptions tidy.
                if (JTokenType.String == own["description"]?.Type)
                {
                    own["description"] = ((string)own["description"]).Trim();
                }

                if (resolved["properties"] is JObject properties)
                {
                    JObject inner = new JObject();
                    foreach (JProperty child in properties.Properties())
                    {
                        inner[child.Name] = SchemaOf(child.Value, schemas, depth + 1);
                    }
                    own["properties"] = inner;
                }
                if (null != resolved["items"])
                {
                    own["items"] = SchemaOf(resolved["items"], schemas, depth + 1);
                }
            }
            return own;
        }
        #endregion

        #region The 'help' page
        // The commands served, their inputs and what answers each one.
        private static string GetHelpText()
        {
            // Built once and cached for the process lifetime. Sections come in a fixed order. Each
            // endpoint line reads, for example, "POST /goto - Open a page", followed by one
            // indented line per input property, with a star after each required one.
            if (null == _helpText)
            {
                StringBuilder text = new StringBuilder();
                List<Endpoint> endpoints = Endpoints();
                if (0 == endpoints.Count)
                {
                    text.AppendLine("openapi.yaml not found");
                }
                else
                {
                    foreach (string group in new[] { ByRestApi, ByOttoMatic, ByOttoMagic })
                    {
                        string heading = group + " commands";
                        text.AppendLine(heading).AppendLine(new string('=', heading.Length));
                        foreach (Endpoint endpoint in endpoints.Where(each => group == each.AnsweredBy))
                        {
                            // PadRight(5) lines up the paths: "GET" becomes "GET  " and "POST"
                            // becomes "POST ".
                            text.Append(endpoint.Method.ToUpper().PadRight(5)).Append('/').Append(endpoint.Name);
                            if (!string.IsNullOrEmpty(endpoint.Summary))
                            {
                                text.Append(" - ").Append(endpoint.Summary);
                            }
                            text.AppendLine();
                            // A set of the required property names, empty when the input has no
                            // required array, so the star test below is a simple lookup.
                            var required = new HashSet<string>((endpoint.Input["required"] as JArray)?.Select(each => (string)each) ?? Enumerable.Empty<string>());
                            foreach (JProperty property in (endpoint.Input["properties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                            {
                                text.Append("  ").Append(property.Name).Append(required.Contains(property.Name) ? "*" : "");
                                string description = (string)property.Value["description"];
                                if (!string.IsNullOrEmpty(description))
                                {
                                    text.Append(" - ").Append(description);
                                }
                                text.AppendLine();
                            }
                            // The custom validation rule, when present, is shown in parentheses
                            // under the endpoint's inputs.
                            if (null != endpoint.Rule)
                            {
                                text.Append("  (").Append(endpoint.Rule).AppendLine(")");
                            }
                        }
                        text.AppendLine();
                    }
                }
                _helpText = text.ToString();
            }
            return _helpText;
        }
        #endregion

        #region Model Context Protocol server
        /// <summary>
        /// Sent back in the initialize result, where a client may pass it on to its model as
        /// guidance.
        /// </summary>
        private const string McpInstructions =
            "These tools drive the OttoMagic extension in the user's own browser, with their profile, sign-ins " +
            "and cookies, so treat every action as the user's own. Commands act on the active tab. Address an " +
            "element with css, a CSS selector, or xpath, an XPath; query-selector takes css only and evaluate " +
            "takes xpath only. Start with get-current-url or goto, read the page with get-page-source or " +
            "capture-visible-tab, then act with left-click, fill-in-overwrite and the rest. One command runs at " +
            "a time, and each waits up to two minutes for the browser to answer.";

        // Versions the server can speak, newest first; a client asks for one it understands.
        private static readonly string[] McpVersions = { "2025-06-18", "2025-03-26", "2024-11-05" };

        // Endpoint serving the MCP JSON-RPC messages.
        private static void HandleMcp(HttpListenerContext context)
        {
            // The flow is: reject a foreign Origin, accept POST only, parse the body, answer
            // notifications with 202, and hand requests to McpAnswer. A parse failure gets HTTP
            // 400, while an unknown method's JSON-RPC error still goes out with HTTP 200.
            HttpListenerRequest request = context.Request;
            // MCP requires Origin to be checked, so a page in another tab cannot drive the browser; native
            // clients send no Origin at all, which is why plain clients are unaffected.
            if (null != request.Headers["Origin"] && !IsOwnOrigin(request.Headers["Origin"], request.Url))
            {
                SendRestResponse(context.Response, HttpStatusCode.Forbidden, "Origin not allowed");
                return;
            }
            if ("POST" != request.HttpMethod)
            {
                // The streaming half of the 2024-11-05 transport; the answers needed here are plain JSON.
                SendRestResponse(context.Response, HttpStatusCode.MethodNotAllowed, "POST JSON-RPC to /mcp");
                return;
            }
            JObject call = null;
            // Any body that does not parse as a JSON object leaves call null, which is answered
            // with the JSON-RPC parse error below.
            try { call = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd()); } catch (JsonReaderException) { }
            if (null == call)
            {
                SendRestResponse(context.Response, HttpStatusCode.BadRequest, McpError(null, -32700, "Parse error"));
                return;
            }
            if (null == call["id"])
            {
                // A notification; a JSON-RPC 2.0 server answers no content at all.
                SendRestResponse(context.Response, HttpStatusCode.Accepted, string.Empty);
                return;
            }
            SendRestResponse(context.Response, HttpStatusCode.OK, McpAnswer(call));
        }

        // An http(s) Origin naming this server, or a loopback address - the browser's own address bar
        // qualifies, so a page in another tab does not.
        private static bool IsOwnOrigin(string origin, Uri reached)
        {
            return Uri.TryCreate(origin, UriKind.Absolute, out Uri claimed)
                && (claimed.IsLoopback || (claimed.Host == reached.Host && claimed.Port == reached.Port));
        }

        // A page of another site: the browser names it in Origin or, where it sends no Origin (a plain GET),
        // marks the request cross-site. Such a page must not drive the browser through the extension.
        private static bool FromAnotherSite(HttpListenerRequest request)
        {
            // Guards /upload and every relayed command. Sec-Fetch-Site is a fetch metadata header
            // that browsers set, so a client that sends neither this header nor Origin, such as
            // McpCall's own loopback request, passes.
            return (null != request.Headers["Origin"] && !IsOwnOrigin(request.Headers["Origin"], request.Url))
                || "cross-site" == request.Headers["Sec-Fetch-Site"];
        }

        private static string McpAnswer(JObject call)
        {
            // The id is echoed as given, number or string, so the client can match the answer to
            // its call.
            JToken id = call["id"];
            string method = (string)call["method"];
            JObject parameters = (call["params"] as JObject) ?? new JObject();
            JObject result = null;
            switch (method)
            {
                case "initialize":
                    string wanted = (string)parameters["protocolVersion"];
                    result = new JObject
                    {
                        ["protocolVersion"] = McpVersions.Contains(wanted) ? wanted : McpVersions[0],
                        ["capabilities"] = new JObject { ["tools"] = new JObject() },
                        ["serverInfo"] = new JObject { ["name"] = "gpal-rest-api", ["version"] = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion },
                        ["instructions"] = McpInstructions,
                    };
                    break;
                case "ping":
                    result = new JObject();
                    break;
                case "tools/list":
                    result = new JObject { ["tools"] = new JArray(McpTools()) };
                    break;
                case "tools/call":
                    // Missing arguments reach McpCall as null, which it treats the same as an
                    // empty object.
                    result = McpCall((string)parameters["name"], parameters["arguments"] as JObject);
                    break;
                default:
                    return McpError(id, -32601, "Method not found [" + method + "]");
            }
            return JsonConvert.SerializeObject(new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result });
        }

        /// <summary>
        /// Parse errors pass a null id, which serializes as "id": null.
        /// </summary>
        private static string McpError(JToken id, int code, string message)
        {
            return JsonConvert.SerializeObject(new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JObject { ["code"] = code, ["message"] = message },
            });
        }

        // OttoMagic REST's answers become the server's tools; OttoMatic-REST's OAuth plumbing stays out of
        // a language model's hands.
        private static IEnumerable<JObject> McpTools()
        {
            // Gives one tool per ByOttoMagic path, merging its GET and POST. The POST's schema is
            // preferred. The description joins the summary, ended with a period, and the longer
            // description; for example, "Click an element" and "Waits for it." give "Click an
            // element. Waits for it.".
            foreach (IGrouping<string, Endpoint> path in Endpoints().Where(each => ByOttoMagic == each.AnsweredBy).GroupBy(each => each.Name))
            {
                Endpoint post = path.FirstOrDefault(each => "post" == each.Method);
                Endpoint preferred = post ?? path.First();
                // Cloned so that removing "required" below does not change the cached Endpoint.
                JObject input = (JObject)preferred.Input.DeepClone();
                if (null != post && 1 < path.Count())
                {
                    // With both verbs offered nothing is required; a call without arguments goes to the GET.
                    input.Remove("required");
                }
                string summary = preferred.Summary ?? string.Empty;
                if (0 < summary.Length && !summary.EndsWith("."))
                {
                    summary += ".";
                }
                yield return new JObject
                {
                    ["name"] = path.Key,
                    ["description"] = string.Join(" ", new[] { summary, preferred.Description }.Where(each => !string.IsNullOrWhiteSpace(each))),
                    ["inputSchema"] = input,
                };
            }
        }

        // Relays a tool call to the extension through the same loopback URL a GET caller uses.
        private static JObject McpCall(string name, JObject arguments)
        {
            // Picks the GET when there are no arguments and a GET exists, otherwise the POST,
            // otherwise whatever verb the path has. The call then goes back into this server over
            // localhost, so it passes through HandleAPIRequest and RelayToExtension with their
            // gate and timeout. isError is true unless a 200 answer came back.
            List<Endpoint> matching = Endpoints().Where(each => ByOttoMagic == each.AnsweredBy && each.Name == name).ToList();
            bool noArguments = null == arguments || 0 == arguments.Count;
            Endpoint endpoint = matching.FirstOrDefault(each => "get" == each.Method && noArguments)
                ?? matching.FirstOrDefault(each => "post" == each.Method) ?? matching.FirstOrDefault();
            string text;
            bool failed = true;
            if (null == endpoint)
            {
                text = "No tool named [" + name + "]";
            }
            else
            {
                // A GET takes its arguments as query parameters.
                string query = "get" == endpoint.Method && !noArguments
                    ? "?" + string.Join("&", arguments.Properties().Select(each => Uri.EscapeDataString(each.Name) + "="
                        + Uri.EscapeDataString(JTokenType.String == each.Value.Type ? (string)each.Value : each.Value.ToString(Formatting.None))))
                    : string.Empty;
                HttpWebRequest client = (HttpWebRequest)WebRequest.Create("http://localhost:" + _listenPort + "/" + endpoint.Name + query);
                client.Method = endpoint.Method.ToUpper();
                client.Timeout = RelayTimeoutMs + 5000;
                client.ReadWriteTimeout = RelayTimeoutMs + 5000;
                try
                {
                    if ("POST" == client.Method)
                    {
                        byte[] payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(arguments ?? new JObject()));
                        client.ContentType = "application/json";
                        using (Stream body = client.GetRequestStream())
                        {
                            body.Write(payload, 0, payload.Length);
                        }
                    }
                    using (HttpWebResponse answer = (HttpWebResponse)client.GetResponse())
                    using (StreamReader reader = new StreamReader(answer.GetResponseStream(), Encoding.UTF8))
                    {
                        text = reader.ReadToEnd();
                        // Non-success statuses make GetResponse throw a WebException, so this line
                        // only sees successful answers. The error paths below leave failed true.
                        failed = (HttpStatusCode.OK != answer.StatusCode);
                    }
                }
                catch (WebException error)
                {
                    if (error.Response is HttpWebResponse refused)
                    {
                        using (refused)
                        using (StreamReader reader = new StreamReader(refused.GetResponseStream(), Encoding.UTF8))
                        {
                            // The answer body is kept with its status in front, for example "[504]
                            // The extension did not answer [...]", so the model can read why the
                            // call failed.
                            text = string.Format("[{0}] {1}", (int)refused.StatusCode, reader.ReadToEnd());
                        }
                    }
                    else
                    {
                        // Reached with no HTTP response at all, such as a refused connection or a
                        // timeout; it reads, for example, "[goto] did not answer [Timeout]".
                        text = string.Format("[{0}] did not answer [{1}]", endpoint.Name, error.Status);
                    }
                }
            }
            return new JObject { ["content"] = new JArray(McpContent(text)), ["isError"] = failed };
        }

        // The extension wraps a screenshot's image in a data: URI; clients expect an image content block.
        private static JObject McpContent(string answer)
        {
            // Surrounding whitespace and JSON quotes are trimmed first. For
            // "\"data:image/png;base64,...\"", the text before the first comma is
            // "data:image/png;base64", which ends in ";base64". The MIME type is then the text
            // from index 5 to the first ';', "image/png", and the data is everything after the
            // comma. Math.Max turns a missing comma (-1) into an empty prefix, which fails the
            // test, and the untrimmed answer is returned as text.
            string trimmed = answer.Trim().Trim('"');
            int comma = trimmed.IndexOf(',');
            return trimmed.StartsWith("data:image/") && trimmed.Substring(0, Math.Max(comma, 0)).EndsWith(";base64")
                ? new JObject { ["type"] = "image", ["mimeType"] = trimmed.Substring(5, trimmed.IndexOf(';') - 5), ["data"] = trimmed.Substring(comma + 1) }
                : new JObject { ["type"] = "text", ["text"] = answer };
        }
        #endregion

        /// <summary>
        /// Main runs in a fixed order: it reads the port, hooks exit cleanup, registers the toast
        /// id, binds the listener, records the port, shows the first-run toast, assigns the stdio
        /// streams and sends set-port. It then blocks in the stdin loop. The accept thread is a
        /// foreground thread, so Environment.Exit is what ends the process once the loop returns.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UncaughtExceptionHandler);

                int port;
                // A single argument is used as the port only from 1025 to 65535. For example,
                // "8080" is taken, while "1024" and "65536" leave the default 3000.
                if (1 == args.Length && int.TryParse(args[0], out port) && 1024 < port && 65536 > port)
                {
                    _listenPort = args[0];
                }

                // Clean up our log entries whenever the process exits.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => UnregisterFromPortsLog();

                // Register an AppUserModelId under HKCU so toasts show the icon and name.
                RegisterForToasts();

                StartRestServer();

                // The listener is null when no port could be bound, and then no line is written to
                // the ports log.
                if (null != listener)
                {
                    RegisterInPortsLog();
                }

                ShowFirstRunNotification();

                _stdin = reader.BaseStream;
                _stdout = stdout;

                Console.CancelKeyPress += Console_CancelKeyPress;

                SendPortToExtension();
                ListenForNativeMessages();
                Environment.Exit(0);
            }
            catch (Exception error)
            {
                File.AppendAllText(CrashLogPath,
                    $"{DateTime.Now}: {error}\n{error.StackTrace}\n\n");
            }
        }

        private static void UncaughtExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // Writes a short line to both a toast and the crash log: file and line when the first
            // frame with source information exists, then class, method and the exception's HResult
            // in eight hex digits.
            Exception ex = (Exception)args.ExceptionObject;

            // Prefer the first frame that carries source information.
            var trace = new StackTrace(ex, true);
            var frames = trace.GetFrames();

            // GetFrames returns null for an exception without a trace. Frame 0 is then tried, and
            // a still-missing frame gives the "Unknown" names below.
            var frame = frames?.FirstOrDefault(f => f.GetFileName() != null) ?? trace.GetFrame(0);

            string file = frame?.GetFileName() ?? "";
            if (!string.IsNullOrEmpty(file)) file = Path.GetFileName(file);
            int line = frame?.GetFileLineNumber() ?? 0;
            string method = frame?.GetMethod()?.Name ?? "Unknown";
            string cls = frame?.GetMethod()?.DeclaringType?.Name ?? "Unknown";

            string detail = string.IsNullOrEmpty(file)
                ? $"{cls}.{method} | 0x{ex.HResult:X8}"
                : $"{file}:{line} {cls}.{method} | 0x{ex.HResult:X8}";

            ShowNotification($"CRASH - check [{CrashLogPath}]", detail, NotificationType.Information);
            File.AppendAllText(CrashLogPath,
                $"{DateTime.Now}: {detail}\n\n");
        }

        public static List<string> GetActiveIPv4Addresses()
        {
            // Collects the IPv4 addresses of interfaces that are up and not loopback.
            // StartRestServer adds them as listener prefixes, and /openlan builds its commands
            // from them. The list may be empty.
            var ips = new List<string>();

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up &&
                    ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !IPAddress.IsLoopback(ip.Address))
                        {
                            ips.Add(ip.Address.ToString());
                        }
                    }
                }
            }
            return ips;
        }
        private static void ShowFirstRunNotification()
        {
            // The marker file next to the executable means the toast shows once per install. If
            // writing the marker fails, for example in a read-only folder, the toast appears on
            // every start.
            string marker = Path.Combine(
                Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
                ".firstrun_notified");

            if (File.Exists(marker)) return;

            var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            string version = fvi.FileMajorPart + "." + fvi.FileMinorPart;
            if (fvi.FileBuildPart != 0 || fvi.FilePrivatePart != 0) version += "." + fvi.FileBuildPart;
            if (fvi.FilePrivatePart != 0) version += "." + fvi.FilePrivatePart;

            ShowNotification(
                $"GPAL Rest API v{version}",
                $"Visit http://localhost:{_listenPort}/controller for direct control and LAN access options.",
                NotificationType.Information);

            try
            {
                File.WriteAllText(marker, DateTime.Now.ToString());
            }
            catch { } // best effort
        }
        private static void RegisterForToasts()
        {
            try
            {
                // Writes DisplayName and IconUri under the per-user AppUserModelId key named by
                // ToastAppId; any failure is ignored and start-up goes on.
                string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                using (var key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Classes\AppUserModelId\" + ToastAppId))
                {
                    key.SetValue("DisplayName", "GPAL REST API");
                    key.SetValue("IconUri", Path.Combine(dir, "gpal-logo.png"));
                }
            }
            catch (Exception) { } // best effort, don't refuse to start
        }
        private static void StartRestServer()
        {
            // Scans upward from _listenPort to 65534, trying each port up to twice: first
            // localhost plus every LAN address, then localhost alone when the first attempt is
            // refused with error code 5. The URL reservations printed by /openlan are what allow
            // the LAN prefixes. A port in use moves on to the next one, for example from 3000 to
            // 3001. Other failures show a toast, log, and end every other process of the same
            // name.
            List<string> ips = GetActiveIPv4Addresses();
            List<string> prefixes = new List<string>();
            int currentPort = int.TryParse(_listenPort, out int start) ? start : 3000;

            while (65535 > currentPort)
            {
                _listenPort = currentPort.ToString();
                bool localHostOnly = false;
                int localHostOnlyRetry = 2;
                while (0 < localHostOnlyRetry--)
                {
                    try
                    {

                        listener = new HttpListener();
                        // prefixes mirrors listener.Prefixes, so it is cleared along with each new
                        // listener.
                        prefixes.Clear();
                        listener.Prefixes.Add("http://localhost:" + _listenPort + "/");
                        prefixes.Add("http://localhost:" + _listenPort + "/");
                        if (!localHostOnly)
                        {
                            foreach (string ip in ips)
                            {
                                listener.Prefixes.Add("http://" + ip + ":" + _listenPort + "/");
                                prefixes.Add("http://" + ip + ":" + _listenPort + "/");
                            }
                        }
                        // Start is where a port already taken or a refused prefix throws, so the
                        // handshake and the accept thread below only run on success.
                        listener.Start();

                        // Handshake: tell the extension which port we got, including
                        // when we slid up the range.
                        SendPortHandshake(currentPort);
                        SendPortToExtension();

                        new Thread(() =>
                        {
                            try
                            {
                                while (listener.IsListening)
                                {
                                    // GetContext blocks until a request arrives; each request is
                                    // handed to the thread pool so a slow relay does not stop
                                    // accepting others.
                                    var context = listener.GetContext();
                                    ThreadPool.QueueUserWorkItem(_ =>
                                    {
                                        try { HandleAPIRequest(context); }
                                        catch (Exception ex)
                                        {
                                            // Keep the server alive even if a request blows up.
                                            try { SendRestResponse(context.Response, HttpStatusCode.InternalServerError, ex.Message, "application/json"); } catch { }
                                        }
                                    });
                                }
                            }
                            catch (Exception exception) // 'listener.Stop();' causes a different exception
                            {
                                File.AppendAllText(CrashLogPath, $"{DateTime.Now}: {exception}\n{exception.StackTrace}\n\n");
                            }
                        }).Start();

                    }
                    catch (HttpListenerException error) when (5 == error.ErrorCode
                        && !localHostOnly) // ERROR_ACCESS_DENIED , so retry with localhost only
                    {
                        // This is access denied with the LAN prefixes; the listener is dropped and
                        // the retry binds localhost alone.
                        prefixes.Clear();
                        StopServer();
                        localHostOnly = true; // Only localhost
                        continue;
                    }
                    catch (HttpListenerException error) when (5 == error.ErrorCode)
                    {
                        // Access denied even on localhost alone is treated as fatal.
                        ShowNotification($@"GPALRestApi ran into a problem. Check [{CrashLogPath}]", error.Message, NotificationType.Information);
                        File.AppendAllText(CrashLogPath, $"{DateTime.Now}: access denied on localhost:{_listenPort}\n{error.StackTrace}\n\n");
                        KillProcess(Process.GetCurrentProcess().ProcessName);
                    }
                    catch (Exception error) when (error is HttpListenerException || error is SocketException) // port in use - expected during the port scan - try next port
                    {
                        try { listener?.Close(); } catch { }
                        listener = null;
                        // Zeroing the retry count ends the inner loop after continue, so the outer
                        // loop tries the next port with both attempts available again.
                        localHostOnlyRetry = 0;
                        currentPort++;
                        continue;
                    }
                    catch (Exception error)
                    {
                        ShowNotification($@"GPALRestApi ran into a problem. Check [{CrashLogPath}]", error.Message, NotificationType.Information);
                        File.AppendAllText(CrashLogPath, $"{DateTime.Now}: {error}\n{error.StackTrace}\n\n");
                        KillProcess(Process.GetCurrentProcess().ProcessName);
                    }
                    return;
                }
            }
        }
        // Tell the extension about us using the native messaging line format.
        static void SendPortToExtension()
        {
            // The message is {"message":"set-port","data":{"port":3001}}, framed by
            // SendNativeMessageToExtension.
            if (_stdout == null) return;
            SendNativeMessageToExtension("set-port", "{\"port\":" + _listenPort + "}");
        }

        /// <summary>
        /// Sends "port pid", for example "3001 4120", to a fixed loopback UDP port every 400 ms on
        /// a pool thread. It uses a fresh UdpClient for each send and stops after 30 seconds or
        /// once the first HTTP request has been served.
        /// </summary>
        private static void SendPortHandshake(int port)
        {
            // Announce the port and process id over loopback UDP until the first request arrives.
            Task.Run(() =>
            {
                byte[] message = Encoding.UTF8.GetBytes($"{port} {Process.GetCurrentProcess().Id}");
                DateTime finishUnless = DateTime.UtcNow.AddMilliseconds(HandshakeRepeatForMs);
                while (finishUnless > DateTime.UtcNow && 0 == _requestsServed)
                {
                    try
                    {
                        using (var udp = new UdpClient())
                        {
                            udp.Send(message, message.Length, "127.0.0.1", 47623);
                        }
                    }
                    catch { } // best effort
                    Thread.Sleep(HandshakeRepeatEveryMs);
                }
            });
        }
        /// <summary>
        /// Any error from Stop is swallowed; the listener field is null afterwards either way.
        /// </summary>
        static void StopServer()
        {
            try
            {
                listener.Stop();
            }
            catch { }
            finally
            {
                listener = null;
            }
        }
        /// <summary>
        /// Opens the file with FileShare.None, drops this pid's old line along with malformed lines
        /// and lines of exited processes, and appends "pid:port". For example,
        /// "4120:3000\n9001:3001" with pid 9001 gone, written by pid 5000 on port 3002, becomes
        /// "4120:3000\n5000:3002". An IOException such as a sharing violation waits 50 ms and
        /// retries, up to 10 times; any other error gives up.
        /// </summary>
        private static void RegisterInPortsLog()
        {
            int myPid = Process.GetCurrentProcess().Id;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    // Opened exclusively and stale lines dropped, so several instances
                    // cannot lose one another's records
                    using (var fs = new FileStream(_portsLogPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        string existing;
                        using (var reader = new StreamReader(fs, Encoding.UTF8, false, 4096, leaveOpen: true))
                        {
                            existing = reader.ReadToEnd();
                        }

                        var lines = existing.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .Where(l => !l.StartsWith(myPid + ":") && IsValidLiveLine(l))
                            .ToList();

                        lines.Add($"{myPid}:{_listenPort}");

                        // The file is truncated before writing so a shorter list leaves no tail of
                        // the old content.
                        fs.SetLength(0);
                        fs.Position = 0;
                        byte[] bytes = Encoding.UTF8.GetBytes(string.Join("\n", lines));
                        fs.Write(bytes, 0, bytes.Length);
                        break;
                    }
                }
                catch (IOException) { Thread.Sleep(50); }
                catch { break; }
            }
        }
        private static void UnregisterFromPortsLog()
        {
            // Runs on ProcessExit with the same locking and retries as registration. It removes
            // this pid's line and stale ones, writes back whatever remains, and deletes the file
            // when nothing is left.
            int myPid = Process.GetCurrentProcess().Id;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    if (!File.Exists(_portsLogPath)) break;

                    FileStream fs = new FileStream(_portsLogPath,
                        FileMode.Open, FileAccess.ReadWrite, FileShare.None);

                    List<string> remaining;
                    try
                    {
                        string contents;
                        using (var reader = new StreamReader(fs, Encoding.UTF8, false, 4096, leaveOpen: true))
                        {
                            contents = reader.ReadToEnd();
                        }

                        remaining = contents
                            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .Where(l => !l.StartsWith(myPid + ":") && IsValidLiveLine(l))
                            .ToList();

                        if (remaining.Count > 0)
                        {
                            fs.SetLength(0);
                            fs.Position = 0;
                            byte[] bytes = Encoding.UTF8.GetBytes(string.Join("\n", remaining));
                            fs.Write(bytes, 0, bytes.Length);
                            break;
                        }
                    }
                    finally { fs.Dispose(); }

                    // nothing left - clean up the file entirely
                    try { File.Delete(_portsLogPath); } catch { }
                }
                catch (IOException) { Thread.Sleep(50); continue; }
                catch { }
                break;
            }
        }

        private static bool IsValidLiveLine(string line)
        {
            // Accepts only "pid:port" with both parts integers and a pid that belongs to a running
            // process. For example, "abc:3000" and "1:2:3" are rejected, and "1234:3000" passes
            // only while process 1234 exists.
            string[] parts = line.Split(':');
            if (2 != parts.Length) return false;
            if (!int.TryParse(parts[0], out int pid) || !int.TryParse(parts[1], out _)) return false;
            try
            {
                Process.GetProcessById(pid);
                return true;
            }
            catch { return false; } // process no longer exists - stale entry
        }

        private static void Console_CancelKeyPress(
            object sender, ConsoleCancelEventArgs e)
        {
            // e.Cancel is left false, so the process still terminates after the listener is
            // stopped.
            StopServer();
        }
        static void ListenForNativeMessages()
        {
            // Runs on the main thread until the pipe closes. A message equal to die once its
            // quotes are stripped exits with code 0xDEAD. Any other message is taken as a reply
            // only while a relay is pending; otherwise it is dropped. A null from the reader,
            // whether from a bad length or a closed pipe, just loops and re-checks _pipeClosed.
            while (!_pipeClosed)
            {
                string message = ReadNativeMessage();
                if (null != message)
                {
                    string clean = message.Replace("\"", "");
                    if (clean == "die")
                    {
                        Environment.Exit(0xDEAD);
                    }
                    else if (_relayPending)
                    {
                        _relayReply = message;
                        _relayAnswered.Set();
                    }
                }
            }
        }

        private static int ReadInt32FromStream(Stream s)
        {
            // Loops until all four bytes arrive, because a pipe read may return fewer. The length
            // is in native byte order, which BitConverter also uses. End of stream returns 0,
            // which ReadNativeMessage rejects.
            byte[] buf = new byte[4];
            int offset = 0;
            while (offset < 4)
            {
                int n = s.Read(buf, offset, 4 - offset);
                if (n <= 0) { PipeIsGone(); return 0; }
                offset += n;
            }
            return BitConverter.ToInt32(buf, 0);
        }

        // The browser went away - stop answering and stop waiting on a reply that cannot come.
        private static void PipeIsGone()
        {
            // Setting the event as well wakes a waiting RelayToExtension at once, so it answers
            // 503 instead of sitting out the two-minute timeout.
            _pipeClosed = true;
            _relayAnswered.Set();
        }

        private static string ReadNativeMessage()
        {
            try
            {
                // A zero, negative or oversized length is rejected before any body is read or
                // allocated.
                int length = ReadInt32FromStream(_stdin);
                if (0 >= length || 0x7FFFFFBF < length) return null;

                byte[] data = new byte[length];
                int offset = 0;
                while (offset < length)
                {
                    int n = _stdin.Read(data, offset, length - offset);
                    if (n <= 0) { PipeIsGone(); return null; }
                    offset += n; // partial read - keep going
                }
                // Frames are UTF-8 JSON text, returned as-is; the caller compares or relays the
                // raw string.
                return Encoding.UTF8.GetString(data);
            }
            catch (EndOfStreamException) { PipeIsGone(); return null; }
            catch (IOException) { PipeIsGone(); return null; }
            catch (ObjectDisposedException) { PipeIsGone(); return null; }
        }
        static void RelayToExtension(HttpListenerContext context, string message, string jsonBody)
        {
            // Holding the gate through the wait keeps a single command in flight, so a reply
            // always belongs to the current call; other HTTP callers queue on the lock.
            // _relayPending is set before sending so that a fast reply is not discarded by the
            // stdin thread. Outcomes are 200 with the reply body, 503 when the pipe closed, or 504
            // after RelayTimeoutMs.
            lock (_relayGate)
            {
                _relayReply = null;
                // Resetting clears any signal left by a reply that arrived after an earlier call
                // had already timed out.
                _relayAnswered.Reset();
                _relayPending = true;
                SendNativeMessageToExtension(message, jsonBody);

                bool answered = _relayAnswered.WaitOne(RelayTimeoutMs);
                _relayPending = false;
                if (answered && !_pipeClosed)
                {
                    SendRestResponse(context.Response, HttpStatusCode.OK, _relayReply);
                }
                else if (_pipeClosed)
                {
                    SendRestResponse(context.Response, HttpStatusCode.ServiceUnavailable,
                        "The browser closed before it answered [" + message + "]");
                }
                else
                {
                    SendRestResponse(context.Response, HttpStatusCode.GatewayTimeout,
                        $"The extension did not answer [{message}] within [{RelayTimeoutMs}] ms");
                }
            }
        }



        static void SendNativeMessageToExtension(string message, string jsonBody = null)
        {
            try
            {
                // Gives {"message":"goto","data":{...}}. jsonBody is inserted verbatim as the data
                // value, so it must itself be JSON text; an empty or null body leaves out the data
                // key.
                string response = string.IsNullOrEmpty(jsonBody)
                    ? "{\"message\":\"" + message + "\"}"
                    : "{\"message\":\"" + message + "\",\"data\":" + jsonBody + "}";

                byte[] bytes = Encoding.UTF8.GetBytes(response);
                // The 4-byte length prefix uses native byte order, as the native-messaging framing
                // expects.
                byte[] sizeArray = BitConverter.GetBytes(bytes.Length);

                Stream outStream = _stdout;
                if (outStream == null) return;

                lock (_stdoutGate) // an upload may be sent while a relay is - each message's length and body stay together
                {
                    outStream.Write(sizeArray, 0, 4);
                    outStream.Write(bytes, 0, bytes.Length);
                    outStream.Flush();
                }
            }
            // Pipe is closed/broken — extension disconnected, don't crash
            // the listener thread over it.
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (NullReferenceException) { }
        }

        /// <summary>
        /// Counts the request, then dispatches on the URL path with every slash removed: "/goto"
        /// gives "goto" and "/a/b" gives "ab". Matching is case-sensitive, so "/Status" falls
        /// through to the relay. A guarded case is listed before the unguarded case with the same
        /// label, so its check runs first.
        /// </summary>
        static void HandleAPIRequest(HttpListenerContext context)
        {
            string requestBody = string.Empty;
            if (null == context || null == context.Response)
            {
                return;
            }
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            Interlocked.Increment(ref _requestsServed);

            // Handle according to URL path and HTTP method
            string path = request.Url.LocalPath.Replace(@"/", "");
            switch (path)
            {
                case "status":
                    SendRestResponse(response, HttpStatusCode.OK, "Server is running");
                    break;
                case "upload" when FromAnotherSite(request):
                    SendRestResponse(response, HttpStatusCode.Forbidden, "Origin not allowed");
                    break;
                case "upload":
                    // The body is expected to be JSON with uploadPath, the file to send, and
                    // elementId or css naming the target input.
                    requestBody = new StreamReader(request.InputStream).ReadToEnd();
                    dynamic parsed;
                    try
                    {
                        parsed = JsonConvert.DeserializeObject(requestBody);
                    }
                    catch
                    {
                        SendRestResponse(response, HttpStatusCode.BadRequest, "Invalid JSON");
                        break;
                    }
                    string uploadPath = parsed?.uploadPath?.ToString();
                    // elementId wins when both are given; css is the fallback.
                    string elementId = parsed?.elementId?.ToString() ?? parsed?.css?.ToString();
                    // The file is read from this machine's disk, so the path must exist here and
                    // not on the caller's side.
                    if (string.IsNullOrEmpty(uploadPath) || !File.Exists(uploadPath))
                    {
                        SendRestResponse(response, HttpStatusCode.BadRequest, "Invalid or missing uploadPath");
                        break;
                    }
                    byte[] fileBytes;
                    try
                    {
                        fileBytes = System.IO.File.ReadAllBytes(uploadPath);
                    }
                    catch (Exception ex)
                    {
                        SendRestResponse(response, HttpStatusCode.InternalServerError, "File read failed: " + ex.Message);
                        break;
                    }

                    string base64 = Convert.ToBase64String(fileBytes);

                    var injection = new
                    {
                        css = elementId,
                        path = System.IO.Path.GetFileName(uploadPath),
                        contentType = MimeMapping.GetMimeMapping(uploadPath),
                        content = base64,
                        fullPath = uploadPath
                    };

                    string injectionJson = JsonConvert.SerializeObject(injection);
                    // Sent straight to the extension without waiting for a reply, and outside
                    // _relayGate; the HTTP answer only confirms the file was sent.
                    SendNativeMessageToExtension("upload", injectionJson);
                    SendRestResponse(response, HttpStatusCode.OK, JsonConvert.SerializeObject(new { result = "file_sent_to_extension", uploadPath }));
                    break;
                // The when clause covers all four labels, so callers from other machines get 403
                // for the keys and for the authorization code.
                case @"ANTKEY" or @"XAIKEY" or @"OPENAIKEY" or "get-access-token" when !request.IsLocal:
                    SendRestResponse(response, HttpStatusCode.Forbidden, "Answered on this machine only");
                    break;
                case @"ANTKEY" or @"XAIKEY" or @"OPENAIKEY":
                    // Looks in the process, then the user, then the machine environment. A name
                    // set nowhere gives null, which goes out as an empty 200 body.
                    string keyValue = Environment.GetEnvironmentVariable(path, EnvironmentVariableTarget.Process)
                        ?? Environment.GetEnvironmentVariable(path, EnvironmentVariableTarget.User)
                        ?? Environment.GetEnvironmentVariable(path, EnvironmentVariableTarget.Machine);

                    SendRestResponse(response, HttpStatusCode.OK, keyValue);
                    break;
                case "help":
                    SendRestResponse(response, HttpStatusCode.OK, GetHelpText(), "text/plain");
                    break;
                case "mcp":
                    HandleMcp(context);
                    break;
                case "hosts":
                    SendRestResponse(response, HttpStatusCode.OK, LiveHostsJson());
                    break;
                case "openlan":
                    // For each LAN address, builds a netsh URL reservation, then one inbound TCP
                    // firewall rule on the private profile, all for the current port.
                    List<string> ips = GetActiveIPv4Addresses();
                    if (ips.Count > 0)
                    {
                        string commands = string.Empty;
                        foreach (var ip in ips)
                            commands += $"netsh http add urlacl url=http://{ip}:{_listenPort}/ user=Everyone\r\n";
                        commands += $"netsh advfirewall firewall add rule name=\"GPAL REST API - Port {_listenPort} TCP Inbound\" dir=in action=allow protocol=TCP localport={_listenPort} profile=private\r\n";

                        // The clipboard needs an STA thread; Join waits until the text is set, so
                        // the toast and the HTTP reply come after the copy.
                        var clipboardThread = new Thread(() =>
                        {
                            try { Clipboard.SetText(commands); } catch { }
                        });
                        clipboardThread.SetApartmentState(ApartmentState.STA);
                        clipboardThread.Start();
                        clipboardThread.Join();
                        ShowNotification($"LAN Setup Commands Copied to Clipboard", $"Paste and run as administrator to enable LAN access on port {_listenPort}", NotificationType.Information);
                        SendRestResponse(response, HttpStatusCode.OK, commands);
                    }
                    else
                    {
                        SendRestResponse(response, HttpStatusCode.NotFound, "No LAN interface found");
                    }
                    break;
                case "manifest.json" or "robots.txt" or "favicon.ico" or "sitemap.xml" or "apple-touch-icon.png":
                    // pretend to be discourteous
                    SendRestResponse(response, HttpStatusCode.NotFound, "Not Found");
                    break;
                case "access-token":
                    // The redirect target of an authorization flow: code and scope come from the
                    // query and are held until /get-access-token collects them. The five-minute
                    // timer clears them and shows a toast when they are still uncollected.
                    NameValueCollection qs = ParseQueryString(context.Request.Url.Query);
                    _pendingAuthCode = qs["code"];
                    _pendingAuthScope = qs["scope"];
                    timer?.Dispose();
                    timer = new System.Threading.Timer(_ =>
                    {
                        if (!string.IsNullOrEmpty(_pendingAuthCode))
                        {
                            _pendingAuthCode = null;
                            _pendingAuthScope = null;
                            ShowNotification($"Access Token was not retrieved and has been cleared.", $"You will have to authenticate again.", NotificationType.Information);
                        }
                    }, null, TimeSpan.FromMinutes(5), Timeout.InfiniteTimeSpan);
                    SendRestResponse(response, System.Net.HttpStatusCode.OK, "Authorization code received. You can now call /get-access-token [" + _pendingAuthCode + "][" + _pendingAuthScope + "].");
                    break;
                case "get-access-token":
                    // Hands the code out once: a second call returns {"code":"","scope":""}.
                    string code = JsonConvert.SerializeObject(new { code = _pendingAuthCode ?? string.Empty, scope = _pendingAuthScope ?? string.Empty });
                    _pendingAuthCode = null;
                    _pendingAuthScope = null;
                    SendRestResponse(response, System.Net.HttpStatusCode.OK, code);
                    break;
                case "controller":
                    ServeControllerPage(response);
                    break;
                case "process-id":
                    SendRestResponse(response, System.Net.HttpStatusCode.OK, Process.GetCurrentProcess().Id + "");
                    break;
                default:
                    if (FromAnotherSite(request))
                    {
                        SendRestResponse(response, HttpStatusCode.Forbidden, "Origin not allowed");
                    }
                    else if ("GET" == context.Request.HttpMethod)
                    {
                        // The query parameters are the command's data, as a POST's body is.
                        NameValueCollection query = ParseQueryString(context.Request.Url.Query);
                        // Query parameters become a flat JSON object of strings, for example
                        // ?url=x gives {"url":"x"}; no query sends the command without a data key.
                        RelayToExtension(context, path, 0 == query.Count ? null : JsonConvert.SerializeObject(query.AllKeys.ToDictionary(key => key, key => query[key])));
                    }
                    else if ("POST" == context.Request.HttpMethod)
                    {
                        // A POST body is relayed as it is, so it has to be JSON for the framed
                        // message to stay valid.
                        requestBody = new StreamReader(context.Request.InputStream).ReadToEnd();
                        RelayToExtension(context, path, requestBody);
                    }
                    else
                    {
                        SendRestResponse(response, HttpStatusCode.MethodNotAllowed, "Method not supported");
                    }
                    break;
            }
        }

        static void SendRestResponse(HttpListenerResponse response, HttpStatusCode statusCode, string message, string contentType = "application/json")
        {
            // Every call closes the response. A null message sends an empty body, and chunked
            // encoding means no content length is needed. Write errors are swallowed because the
            // client may already be gone.
            if (null == response)
            {
                return; // nothing to send answers to
            }
            try
            {
                response.StatusCode = (int)statusCode;
                response.ContentType = contentType;
                response.ContentEncoding = Encoding.UTF8;
                byte[] responseBytes = Encoding.UTF8.GetBytes(message ?? "");
                response.SendChunked = true;
                response.OutputStream.Write(responseBytes, 0, responseBytes.Length);
            }
            catch { } // client gone away mid-reply
            finally
            {
                try { response.Close(); } catch { }
            }
        }

        static void KillProcess(string processName)
        {
            // Kills every process with the given name except the current one.
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (Process.GetCurrentProcess().Id != process.Id)
                {
                    process.Kill();
                }
            }
        }

        #region Notifications
        public static void ShowNotification(string line1, string line2, NotificationType notificationType = NotificationType.Information)
        {
            // The template has an image and text slots; only the first two text lines are filled.
            XmlDocument toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastImageAndText04);
            XmlNodeList stringElements = toastXml.GetElementsByTagName("text");

            stringElements[0].AppendChild(toastXml.CreateTextNode(line1));
            stringElements[1].AppendChild(toastXml.CreateTextNode(line2));

            // The icon is the same gpal-logo.png next to the executable, passed as a file URI.
            string iconPath = new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "gpal-logo.png")).AbsoluteUri;
            var imageNode = toastXml.GetElementsByTagName("image")[0];
            imageNode.Attributes.GetNamedItem("src").NodeValue = iconPath;

            var toast = new ToastNotification(toastXml);
            toast.Activated += ToastActivated();
            ToastNotificationManager.CreateToastNotifier(ToastAppId).Show(toast);
        }

        private static TypedEventHandler<ToastNotification, object> ToastActivated()
        {
            ActivateUs();
            return null;
        }


        private static void ActivateUs()
        {
        }
        #endregion
        // The controller page is shipped inside the assembly and served on /controller.
        private static string ControllerHtml()
        {
            // Takes the first embedded resource whose name ends in controller.html, ignoring case.
            // When none exists, it returns an empty page and writes the notice to stderr, because
            // stdout carries the framed native messages.
            string html = string.Empty;
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("controller.html", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(resource))
            {
                Console.Error.WriteLine("The controller page is missing from this build. Check that Controller/controller.html is included as an EmbeddedResource.");
            }
            else
            {
                using (Stream stream = assembly.GetManifestResourceStream(resource))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    html = reader.ReadToEnd();
                }
            }
            return html;
        }

        private static void ServeControllerPage(HttpListenerResponse response)
        {
            // A missing page is still served as an empty 200 text/html answer.
            string body = ControllerHtml();

            try
            {
                response.StatusCode = (int)HttpStatusCode.OK;
                response.ContentType = "text/html";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch { }
            finally
            {
                try { response.Close(); } catch { }
            }
        }
        /// <summary>
        /// The kinds a toast can be shown as; ShowNotification takes Information when none is
        /// given.
        /// </summary>
        public enum NotificationType
        {
            Information,
            Warning,
            Error
        }
        // Returns this host's known live ports as a JSON array, read from the shared file.
        // Lets callers check a short list instead of scanning a port range.
        private static string LiveHostsJson()
        {
            // Reads with FileShare.ReadWrite and no lock, keeping only lines that IsValidLiveLine
            // accepts. Each becomes, for example, {"pid":4120,"port":3000,"self":false}, with self
            // true for this process. Any failure to read gives "[]".
            var items = new List<string>();
            int myPid = Process.GetCurrentProcess().Id;
            try
            {
                if (File.Exists(_portsLogPath))
                {
                    using (var fs = new FileStream(_portsLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        foreach (var line in sr.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var parts = line.Split(':');
                            if (2 == parts.Length && int.TryParse(parts[0], out int pid) && int.TryParse(parts[1], out int port))
                            {
                                if (!IsValidLiveLine(line)) continue;
                                string self = (pid == myPid) ? "true" : "false";
                                items.Add($"{{\"pid\":{pid},\"port\":{port},\"self\":{self}}}");
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return "[" + string.Join(",", items) + "]";
        }
        private static NameValueCollection ParseQueryString(string query)
        {
            // Splits on '&' and on the first '=' only. "?a=1&b=x%20y&c" gives a="1", b="x y" and
            // c="". Empty parts are skipped, a repeated key keeps its last value, and '+' is not
            // turned into a space.
            var result = new NameValueCollection();
            if (string.IsNullOrEmpty(query)) return result;

            foreach (var part in query.TrimStart('?').Split('&'))
            {
                if (string.IsNullOrEmpty(part)) continue;
                var kv = part.Split(new[] { '=' }, 2);
                string key = Uri.UnescapeDataString(kv[0]);
                string val = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : string.Empty;
                result[key] = val;
            }
            return result;
        }
    }
}
