/*
 * Runs a helper process that answers newline-delimited JSON requests about one open assembly,
 * either over stdin/stdout or over a single loopback TCP connection, and also offers one-off
 * command-line tasks. In the served modes, a reader loop parses each line and queues it for a
 * single worker thread, which handles requests one at a time in arrival order. Cancel requests
 * skip the queue, so they can reach the work in progress. Both threads write replies through one
 * locked writer. The open session and any failed-open record are static state that every command
 * reads through Session().
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ILWorkbench.Helper;

/// <summary>
/// Entry point.  With no arguments the protocol is spoken over stdin/stdout; listen mode serves it over a loopback
/// TCP connection instead, and the remaining options run one-off command-line tasks.
/// </summary>
internal static class Program
{
    private const string Version = "0.2.0";

    /// <summary>
    /// Relaxed escaping leaves non-ASCII text readable in replies; no indentation keeps each
    /// response on exactly one line, which the line-per-message protocol depends on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false
    };

    /// <summary>
    /// Guards the shared output writer, because the reader loop and the worker thread both write
    /// replies.
    /// </summary>
    private static readonly object OutputLock = new();

    /// <summary>
    /// Volatile because the reader thread reads it to cancel work while the worker thread replaces
    /// it in Open and Close.
    /// </summary>
    private static volatile AssemblySession? _session;
    /// <summary>
    /// Set only when the last open failed; while set, Session() refuses every session command and
    /// Reload retries the open.
    /// </summary>
    private static FailedOpen? _failure;

    private static int Main(string[] args)
    {
        // Writes UTF-8 without a byte order mark; AutoFlush is off, so Write and the finally block
        // flush explicitly.
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        {
            AutoFlush = false
        };
        // Redirecting Console.Out makes both Serve and the CLI tasks write through this writer.
        Console.SetOut(stdout);
        try
        {
            if (args.Length == 0)
                return Serve(Console.In, Console.Out);

            // Listen mode needs a handshake path after the flag; every other argument list goes to
            // the CLI tasks.
            if (args[0] == "--listen" && args.Length > 1)
                return Listen(args[1]);

            return RunCli(args);
        }
        catch (Exception ex)
        {
            // Any uncaught exception, including one from a CLI task, is printed to stderr and
            // gives exit code 1.
            Console.Error.WriteLine(ex.ToString());
            return 1;
        }
        finally
        {
            // Flushes whatever the CLI tasks wrote, since AutoFlush is off.
            stdout.Flush();
        }
    }

    /// <summary>
    /// Accepts one loopback TCP connection and speaks the same protocol over it.  The chosen port and the process id
    /// are written to a handshake file.
    /// </summary>
    private static int Listen(string handshakePath)
    {
        // Port 0 lets the operating system pick a free port, which is then read back from the
        // bound endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The file is written before accepting, so a client can read it and then connect; its
        // content looks like {"port":54321,"pid":1234}.
        File.WriteAllText(handshakePath, $"{{\"port\":{port},\"pid\":{Environment.ProcessId}}}");
        // Only this one connection is accepted; the method returns when that client closes its
        // side.
        using var client = listener.AcceptTcpClient();
        // Disables Nagle batching so short reply lines are sent at once.
        client.NoDelay = true;
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, new UTF8Encoding(false));
        using var output = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        return Serve(reader, output);
    }

    /// <summary>
    /// Request loop.  Heavy work (decompilation, IL layout) runs on a worker thread so that a cancel request arriving
    /// on the same pipe can be processed immediately; the dispatcher turns the resulting cancellation into an error
    /// response rather than swallowing it.
    /// </summary>
    private static int Serve(TextReader input, TextWriter output)
    {
        // Unbounded queue: the reader thread adds requests and the worker takes them in order, so
        // queued commands never run at the same time.
        using var queue = new BlockingCollection<JsonObject>();
        // A background thread, so it cannot keep the process alive on its own.
        var worker = new Thread(() =>
        {
            foreach (var request in queue.GetConsumingEnumerable())
                Write(output, Handle(request));
        }) { IsBackground = true, Name = "ilworkbench-worker" };
        worker.Start();

        string? line;
        // ReadLine returns null at end of input, which ends the loop.
        while ((line = input.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            JsonObject request;
            try
            {
                // A literal null makes Parse return null and a non-object makes AsObject throw;
                // both land in the catch below and are answered with id 0.
                request = JsonNode.Parse(line)!.AsObject();
            }
            catch (Exception ex)
            {
                Write(output, new JsonObject { ["id"] = 0, ["ok"] = false, ["error"] = $"bad request: {ex.Message}" });
                continue;
            }

            // Cancel is handled here on the reader thread rather than queued, so it can stop work
            // the worker is busy with. Its reply is sent at once, usually before the cancelled
            // request's own "cancelled" error.
            if (request["cmd"] is JsonValue cmd && cmd.TryGetValue(out string? name) && name == "cancel")
            {
                _session?.CancelCurrentWork();
                // The reply echoes the cancel request's own id and reports success even when no
                // session is open.
                Write(output, new JsonObject { ["id"] = TryNumber(request["id"], out var cancelId) ? cancelId : 0, ["ok"] = true, ["data"] = new JsonObject { ["cancelled"] = true } });
                continue;
            }

            queue.Add(request);
        }

        // CompleteAdding lets the worker drain what is queued and then leave its loop; Join waits
        // for that, so every queued request gets a reply before Serve returns.
        queue.CompleteAdding();
        worker.Join();
        return 0;
    }

    /// <summary>
    /// Writes the whole line and flushes it under the lock, so replies from the two threads never
    /// interleave.
    /// </summary>
    private static void Write(TextWriter output, JsonObject response)
    {
        lock (OutputLock)
        {
            output.WriteLine(response.ToJsonString(JsonOpts));
            output.Flush();
        }
    }

    private static JsonObject Handle(JsonObject request)
    {
        // A missing id, or one that is not a whole number, becomes 0, so the caller cannot tell such
        // replies apart from parse-error replies.
        var id = TryNumber(request["id"], out var requestId) ? requestId : 0;
        try
        {
            // A cmd that is not a string makes GetValue throw, and the general catch turns that
            // into an error reply.
            var cmd = request["cmd"]?.GetValue<string>() ?? throw new InvalidOperationException("missing cmd");
            var data = Dispatch(cmd, request);
            return new JsonObject { ["id"] = id, ["ok"] = true, ["data"] = data };
        }
        catch (OperationCanceledException)
        {
            return new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = "cancelled" };
        }
        catch (Exception ex)
        {
            return new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = ex.Message };
        }
    }

    private static JsonNode? Dispatch(string cmd, JsonObject req) => cmd switch
    {
        "ping" => new JsonObject { ["pong"] = true, ["version"] = Version, ["runtime"] = Environment.Version.ToString() },
        "open" => Open(Str(req, "path")),
        "reload" => Reload(),
        "close" => Close(),
        "tree" => Session().BuildTree(),
        "children" => Session().GroupChildren(Str(req, "group")),
        "assembly" => Session().ReferencedChildren(Int(req, "index")),
        "metadata" => Session().MetadataReport(Str(req, "group"), OptionalInt(req, "index")),
        "decompile" => OptionalInt(req, "ref") is { } referenced
            ? Session().DecompileReferenced(referenced, Token(req))
            : Session().DecompileNode(Token(req, "token")),
        "il" => OptionalInt(req, "ref") is { } referencedIl
            ? Session().GetIlReferenced(referencedIl, Token(req))
            : Session().GetIl(Token(req, "token")),
        "setConstant" => Text(IlEditing.SetConstant(Session(), Token(req), Int(req, "offset"), Element(req, "value"))),
        "replaceInstruction" => Text(IlEditing.ReplaceInstruction(Session(), Token(req), Int(req, "offset"), Str(req, "opcode"), Element(req, "operand"))),
        "insertInstruction" => Text(IlEditing.InsertInstruction(Session(), Token(req), Int(req, "beforeOffset"), Str(req, "opcode"), Element(req, "operand"))),
        "removeInstruction" => Text(IlEditing.RemoveInstruction(Session(), Token(req), Int(req, "offset"))),
        "addField" => Structure(StructureEditing.AddField(Session(), Token(req, "typeToken"), Str(req, "name"), Str(req, "fieldType"), Bool(req, "isStatic"), Bool(req, "isPublic", true))),
        "addMethod" => Structure(StructureEditing.AddMethod(Session(), Token(req, "typeToken"), Str(req, "name"), Str(req, "returnType"), Strings(req, "parameters"), Bool(req, "isStatic"), Bool(req, "isPublic", true), Str(req, "bodyKind", "default"), OptionalString(req, "constant"))),
        "addType" => Structure(StructureEditing.AddType(Session(), Str(req, "namespace", string.Empty), Str(req, "name"), Str(req, "kind", "class"), OptionalString(req, "baseType"), Bool(req, "isPublic", true))),
        "removeMember" => Structure(StructureEditing.RemoveMember(Session(), Token(req))),
        "removeType" => Structure(StructureEditing.RemoveType(Session(), Token(req))),
        "save" => Save(OptionalString(req, "path")),
        _ => throw new InvalidOperationException("unknown cmd: " + cmd),
    };

    /// <summary>
    /// Disposes any previous session and clears the failure record before trying the new path, so a
    /// failed open leaves nothing usable from before.
    /// </summary>
    private static JsonNode Open(string path)
    {
        _session?.Dispose();
        _session = null;
        _failure = null;
        // Resolved outside the try, so an invalid path is reported as an ordinary error without
        // recording a failed open.
        var fullPath = Path.GetFullPath(path);
        try
        {
            _session = new AssemblySession(fullPath);
            return new JsonObject
            {
                ["path"] = _session.SourcePath,
                ["failed"] = false,
                ["tree"] = _session.BuildTree()
            };
        }
        catch (Exception ex)
        {
            // The probe gets the exception so it can describe why the file could not be loaded;
            // storing the record lets Reload retry the same path.
            var probe = FileProbe.Analyse(fullPath, ex);
            _failure = new FailedOpen(fullPath, probe);
            // A failed open still reports a root node, because the caller's only handle on a file is this response.
            return new JsonObject
            {
                ["path"] = fullPath,
                ["failed"] = true,
                ["tree"] = FileProbe.ErrorNode(fullPath, probe),
                ["failure"] = FailureJson(probe)
            };
        }
    }

    private static JsonObject FailureJson(FileProbe.Result probe) => new()
    {
        ["kind"] = probe.Kind,
        ["reason"] = probe.Reason,
        ["size"] = probe.Size,
        ["magic"] = probe.Magic,
        ["machine"] = probe.Machine,
        ["hasClrHeader"] = probe.HasClrHeader
    };

    /// <summary>
    /// Replies with closed true even when nothing was open.
    /// </summary>
    private static JsonNode Close()
    {
        _session?.Dispose();
        _session = null;
        _failure = null;
        return new JsonObject { ["closed"] = true };
    }

    /// <summary>
    /// After a failed open, reload retries the whole open and returns an open-shaped reply;
    /// otherwise it reloads the live session in place.
    /// </summary>
    private static JsonNode Reload()
    {
        if (_failure is not null)
            return Open(_failure.Path);

        var session = Session();
        session.Reload();
        return new JsonObject { ["path"] = session.SourcePath, ["tree"] = session.BuildTree() };
    }

    private static JsonNode Save(string? path)
    {
        var session = Session();
        // A null path is passed through to the session, which returns the path it actually wrote.
        var saved = session.Save(path);
        return new JsonObject
        {
            ["path"] = saved,
            ["tree"] = session.BuildTree(),
            ["renumbered"] = session.LastSaveRenumbered
        };
    }

    /// <summary>
    /// The failure check comes first, so after a failed open callers get the specific message
    /// instead of "no assembly open".
    /// </summary>
    private static AssemblySession Session() => _failure is not null
        ? throw new InvalidOperationException("file is not a managed assembly: " + _failure.Path)
        : _session ?? throw new InvalidOperationException("no assembly open");

    private static JsonObject Text(string value) => new() { ["text"] = value };

    /// <summary>
    /// Rebuilds the tree after each structural edit so the caller sees added or removed nodes.
    /// </summary>
    private static JsonObject Structure(string message)
    {
        return new() { ["text"] = message, ["tree"] = Session().BuildTree() };
    }

    /// <summary>
    /// A missing property and an explicit JSON null both give null, so required-value helpers treat
    /// them alike as missing.
    /// </summary>
    private static JsonNode? Prop(JsonObject req, string name) => req.TryGetPropertyValue(name, out var node) ? node : null;
    /// <summary>
    /// A value that is present but not a string makes GetValue throw, and the request fails.
    /// </summary>
    private static string Str(JsonObject req, string name) => Prop(req, name)?.GetValue<string>() ?? throw new InvalidOperationException("missing " + name);
    private static string Str(JsonObject req, string name, string fallback) => Prop(req, name)?.GetValue<string>() ?? fallback;
    private static string? OptionalString(JsonObject req, string name) => Prop(req, name)?.GetValue<string>();
    /// <summary>
    /// Requires a number that converts to int; any other shape throws.
    /// </summary>
    private static int Int(JsonObject req, string name) => (Prop(req, name) ?? throw new InvalidOperationException("missing " + name)).GetValue<int>();

    private static int? OptionalInt(JsonObject req, string name) => TryNumber(Prop(req, name), out var value) ? (int)value : null;

    /// <summary>
    /// Serializes the node to a JsonElement so the editing code receives the raw JSON of any shape;
    /// an absent value gives null.
    /// </summary>
    private static JsonElement? Element(JsonObject req, string name) => Prop(req, name) is { } node ? JsonSerializer.SerializeToElement(node) : null;

    /// <summary>
    /// GetValue throws on a value that is not a number, and a caller may legitimately send a string (such as a hex
    /// token) for these fields, so inspect the node shape first and fail soft.
    /// </summary>
    private static bool TryNumber(JsonNode? node, out long value)
    {
        // The value is 0 whenever false is returned.
        value = 0;
        if (node is not JsonValue)
            return false;
        try
        {
            value = node.GetValue<long>();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Absent or null uses the fallback; a non-boolean value throws.
    /// </summary>
    private static bool Bool(JsonObject req, string name, bool fallback = false) => Prop(req, name)?.GetValue<bool>() ?? fallback;

    /// <summary>
    /// A missing or non-array value gives an empty list; null and empty entries are dropped, so
    /// ["System.Int32","",null] yields one parameter.
    /// </summary>
    private static List<string> Strings(JsonObject req, string name) =>
        Prop(req, name) is JsonArray array ? array.Select(item => item?.GetValue<string>() ?? string.Empty).Where(item => item.Length > 0).ToList() : new List<string>();

    /// <summary>
    /// Accepts either a number or a string: 100663297 and "0x06000001" give the same token.
    /// </summary>
    private static uint Token(JsonObject req, string name = "token")
    {
        var node = Prop(req, name) ?? throw new InvalidOperationException("missing " + name);
        return TryNumber(node, out var value) ? (uint)value : ParseToken(node.GetValue<string>());
    }

    /// <summary>
    /// Each task that opens an assembly takes its path from args[1], and the tasks that need a
    /// token take it from args[2].
    /// </summary>
    private static int RunCli(string[] args)
    {
        switch (args[0])
        {
            case "--canceltest":
                // Decompiles a method on one thread while another cancels after 500 ms, then reports whether the
                // decompiler stopped early or ran to completion.
                using (var session = new AssemblySession(args[1]))
                {
                    var token = ParseToken(args[2]);
                    using var cts = new CancellationTokenSource();
                    var started = DateTime.UtcNow;
                    _ = Task.Run(async () => { await Task.Delay(500); cts.Cancel(); Console.Error.WriteLine("cancelled after 500ms"); });
                    try
                    {
                        var text = session.DecompileNodeWithToken(token, cts.Token)["text"]!.GetValue<string>();
                        Console.WriteLine($"completed in {(DateTime.UtcNow - started).TotalSeconds:F2}s, {text.Length} chars (cancellation NOT honoured)");
                    }
                    catch (OperationCanceledException)
                    {
                        Console.WriteLine($"aborted after {(DateTime.UtcNow - started).TotalSeconds:F2}s (cancellation honoured)");
                    }
                    return 0;
                }
            case "--listen":
                return Listen(args[1]);
            case "--ping":
                // Built by hand instead of going through the serializer; it carries the same
                // fields as the protocol's ping reply.
                Console.WriteLine($"{{\"ok\":true,\"version\":\"{Version}\",\"runtime\":\"{Environment.Version}\"}}");
                return 0;
            case "--tree":
                using (var session = new AssemblySession(args[1]))
                    Console.WriteLine(session.BuildTree().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            case "--decompile":
                using (var session = new AssemblySession(args[1]))
                    Console.WriteLine(session.DecompileNode(ParseToken(args[2]))["text"]);
                return 0;
            case "--il":
                using (var session = new AssemblySession(args[1]))
                    Console.WriteLine(session.GetIl(ParseToken(args[2]))["text"]);
                return 0;
            case "--structure-demo":
                RunStructureDemo(args[1], args.Length > 2 ? args[2] : null);
                return 0;
            case "--patch-demo":
                RunPatchDemo(args[1], args.Length > 2 ? args[2] : null);
                return 0;
            // Exit code 2 marks an unknown option, separate from the 1 given for exceptions.
            default:
                Console.Error.WriteLine("unknown option: " + args[0]);
                return 2;
        }
    }

    /// <summary>
    /// End-to-end check of structural editing: add/remove types, members and a method body with a constant, then
    /// confirm that tokens of untouched members survive the save (the stability guarantee).
    /// </summary>
    private static void RunStructureDemo(string path, string? outPath)
    {
        using var session = new AssemblySession(path);
        // Snapshot of every token before any edit, used by the drift check after saving.
        var before = TokenMap(session.BuildTree());

        var bannerNode = FindNode(session.BuildTree(), "type", "Banner") ?? throw new InvalidOperationException("示例类型 SampleLib.Banner 不存在");
        var token = ParseToken(bannerNode["token"]!.GetValue<string>());

        Console.WriteLine("1) " + StructureEditing.AddField(session, token, "Version", "System.Int32", isStatic: true, isPublic: true));
        // Adds a static Sum(int, int) whose body returns the constant 42.
        Console.WriteLine("2) " + StructureEditing.AddMethod(session, token, "Sum", "System.Int32", new[] { "System.Int32", "System.Int32" }, isStatic: true, isPublic: true, "constant", "42"));
        Console.WriteLine("3) " + StructureEditing.AddType(session, "SampleLib", "ToolAddedType", "class", null, isPublic: true));

        // The tree is rebuilt because the new type's token is only known after it is added.
        var addedType = FindNode(session.BuildTree(), "type", "ToolAddedType") ?? throw new InvalidOperationException("刚添加的类型没有出现在结构树里");
        var addedToken = ParseToken(addedType["token"]!.GetValue<string>());
        Console.WriteLine("4) " + StructureEditing.AddMethod(session, addedToken, "Ping", "System.String", Array.Empty<string>(), isStatic: true, isPublic: true, "constant", "tool-added-type"));

        var render = FindNode(session.BuildTree(), "method", "Render") ?? throw new InvalidOperationException("示例方法 SampleLib.Banner.Render 不存在");
        // The removed method is no untouched member, so its token is left out of the check below.
        before.Remove(render["token"]!.GetValue<string>());
        Console.WriteLine("5) " + StructureEditing.RemoveMember(session, ParseToken(render["token"]!.GetValue<string>())));

        // Add-and-remove a second type so removal of a whole type is exercised too, and the token check below proves
        // nothing that survived was disturbed by it.
        Console.WriteLine("6) " + StructureEditing.AddType(session, "SampleLib", "Throwaway", "class", null, isPublic: false));
        var throwaway = FindNode(session.BuildTree(), "type", "Throwaway")!;
        Console.WriteLine("7) " + StructureEditing.RemoveType(session, ParseToken(throwaway["token"]!.GetValue<string>())));

        var saved = session.Save(outPath);
        Console.WriteLine("8) saved -> " + saved);

        var after = TokenMap(session.BuildTree());
        // A token counts as drifted when it is gone after saving or now maps to a different kind
        // and name.
        var drifted = before.Where(pair => !after.TryGetValue(pair.Key, out var now) || now != pair.Value).ToList();
        Console.WriteLine($"9) token 稳定性：原有成员 {before.Count} 个，保存后漂移 {drifted.Count} 个");
        // At most five drifted entries are printed.
        foreach (var pair in drifted.Take(5))
            Console.WriteLine($"   {pair.Key} {pair.Value} -> {(after.TryGetValue(pair.Key, out var now) ? now : "<缺失>")}");

        Console.WriteLine("10) 保存后的 Banner 子树：");
        foreach (var child in FindNode(session.BuildTree(), "type", "Banner")!["children"]!.AsArray())
            Console.WriteLine($"    {child!["kind"]!.GetValue<string>(),-8} {child["name"]!.GetValue<string>(),-12} {child["detail"]?.GetValue<string>()}");
    }

    /// <summary>
    /// Maps each node's token string to "kind:name", for example "0x06000003" to "method:Render".
    /// Nodes without a token are skipped, and a repeated token keeps the last node visited.
    /// </summary>
    private static Dictionary<string, string> TokenMap(JsonNode root)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        void Walk(JsonNode node)
        {
            var token = node["token"]?.GetValue<string>();
            if (token is not null)
                map[token] = node["kind"]!.GetValue<string>() + ":" + node["name"]!.GetValue<string>();
            if (node["children"] is JsonArray children)
                foreach (var child in children)
                    if (child is not null) Walk(child);
        }
        Walk(root);
        return map;
    }

    /// <summary>
    /// Depth-first search in pre-order that returns the first node whose kind and name both match
    /// exactly.
    /// </summary>
    private static JsonNode? FindNode(JsonNode node, string kind, string name)
    {
        if (node["kind"]?.GetValue<string>() == kind && node["name"]?.GetValue<string>() == name)
            return node;
        if (node["children"] is JsonArray children)
            foreach (var child in children)
                if (child is not null && FindNode(child, kind, name) is { } found)
                    return found;
        return null;
    }

    /// <summary>
    /// Like FindNode, but matches the first method whose name contains the fragment, using ordinal
    /// comparison.
    /// </summary>
    private static JsonNode? FindMethod(JsonNode node, string namePart)
    {
        if (node["kind"]?.GetValue<string>() == "method" && (node["name"]?.GetValue<string>().Contains(namePart) ?? false))
            return node;
        if (node["children"] is JsonArray children)
            foreach (var child in children)
                if (child is not null && FindMethod(child, namePart) is { } found)
                    return found;
        return null;
    }

    /// <summary>
    /// A "0x" prefix in any case means hexadecimal, so "0x0200000A" gives 33554442; anything else
    /// is parsed as decimal.
    /// </summary>
    private static uint ParseToken(string raw) => raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        ? Convert.ToUInt32(raw[2..], 16)
        : uint.Parse(raw);

    private static void RunPatchDemo(string path, string? outPath)
    {
        using var session = new AssemblySession(path);
        var tree = session.BuildTree();
        // Targets the first method found whose name contains "Secret".
        var targetToken = ParseToken((FindMethod(tree, "Secret") ?? throw new InvalidOperationException("patch demo target method not found"))["token"]!.GetValue<string>());
        var il = session.GetIl(targetToken);
        // Takes the offset of the method's first instruction; the method body must have at least
        // one instruction.
        var firstOffset = il["instructions"]!.AsArray()[0]!["offset"]!.GetValue<int>();

        // Set the first instruction's constant so the patched output is easy to spot.
        var result = IlEditing.SetConstant(session, targetToken, firstOffset, JsonDocument.Parse("\"patched-by-ilworkbench\"").RootElement);
        Console.WriteLine("edit -> " + result);
        Console.WriteLine("saved -> " + session.Save(outPath));
    }

    /// <summary>
    /// Keeps the full path so reload can retry it, along with the probe that explains the failure.
    /// </summary>
    private sealed record FailedOpen(string Path, FileProbe.Result Probe);
}
