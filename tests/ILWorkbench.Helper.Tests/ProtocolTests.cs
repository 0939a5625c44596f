using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;
using static ILWorkbench.Helper.Tests.HelperClient;

namespace ILWorkbench.Helper.Tests;

public class ProtocolTests
{
    /// <summary>
    /// A large real assembly from the output folder, used where the work must take long.
    /// </summary>
    private static readonly string Decompiler = Path.Combine(Folder, "ICSharpCode.Decompiler.dll");

    [Fact]
    public void PingAnswersPong()
    {
        using var helper = new HelperClient();
        Assert.True(helper.Data(new { cmd = "ping" })["pong"]!.GetValue<bool>());
    }

    [Fact]
    public void FailedOpenIsReportedRefusedAndRetriedByReload()
    {
        using var helper = new HelperClient();
        var text = Path.Combine(Directory.CreateTempSubdirectory("ilwb-test-").FullName, "notes.txt");
        File.WriteAllText(text, "just some text");

        // A file that is not an assembly still gets an ok reply, with failed set and a failure
        // kind, here "text".
        var opened = helper.Data(new { cmd = "open", path = text });
        Assert.True(opened["failed"]!.GetValue<bool>());
        Assert.Equal("text", opened["failure"]!["kind"]!.GetValue<string>());
        // While the failed open is current, other commands are errors that name the file; reload
        // retries the same path and reports the same failure.
        Assert.Contains("notes.txt", helper.Error(new { cmd = "tree" }));
        Assert.Equal("text", helper.Data(new { cmd = "reload" })["failure"]!["kind"]!.GetValue<string>());

        // A path that does not exist has kind "missing"; opening a good file afterwards replaces
        // the failed state, and close leaves no assembly open.
        Assert.Equal("missing", helper.Data(new { cmd = "open", path = text + ".gone" })["failure"]!["kind"]!.GetValue<string>());

        var good = helper.Data(new { cmd = "open", path = Sample });
        Assert.False(good["failed"]!.GetValue<bool>());
        Assert.Equal("SampleLib", good["tree"]!["name"]!.GetValue<string>());
        helper.Data(new { cmd = "close" });
        Assert.Equal("no assembly open", helper.Error(new { cmd = "tree" }));
    }

    [Fact]
    public void TreeGroupsAndMetadataReports()
    {
        using var helper = new HelperClient();
        helper.Data(new { cmd = "open", path = Sample });
        var tree = helper.Data(new { cmd = "tree" });
        TokenOf(tree, "type", "Banner");

        // Each of these groups must list at least one child; the resource listed first is the one
        // embedded in the sample.
        foreach (var group in new[] { "pe", "typerefs", "references", "resources" })
            Assert.NotEmpty(helper.Data(new { cmd = "children", group })["children"]!.AsArray());
        Assert.Equal("SampleLib.greeting.txt", helper.Data(new { cmd = "children", group = "resources" })["children"]![0]!["name"]!.GetValue<string>());

        Assert.Contains("COFF", helper.Text(new { cmd = "metadata", group = "pe" }));
        // An index picks one item of a group: for pe, index 0 is the item whose text mentions DOS.
        Assert.Contains("DOS", helper.Text(new { cmd = "metadata", group = "pe", index = 0 }));
        Assert.Contains("SampleLib, Version=", helper.Text(new { cmd = "metadata", group = "assemblyinfo" }));
        Assert.Contains("System.Object", helper.Text(new { cmd = "metadata", group = "typerefs" }));
        Assert.Contains("System.Runtime", helper.Text(new { cmd = "metadata", group = "references" }));
        Assert.Contains("SampleLib.greeting.txt", helper.Text(new { cmd = "metadata", group = "resources" }));
        Assert.Contains("顶层类型 : 1", helper.Text(new { cmd = "metadata", group = "types" }));
    }

    [Fact]
    public void PeReportAndFileHeaderItemAgreeOnALateTimeStamp()
    {
        var path = FreshSample();
        var bytes = File.ReadAllBytes(path);
        // Offset 0x3C of a PE file holds the offset of the PE signature, and the COFF
        // TimeDateStamp lies 8 bytes past it. The stamp is overwritten there with a value the
        // helper must render as a date in 2104.
        BitConverter.GetBytes(0xFCBFE82Eu).CopyTo(bytes, BitConverter.ToInt32(bytes, 0x3C) + 8);
        File.WriteAllBytes(path, bytes);
        using var helper = new HelperClient();
        helper.Data(new { cmd = "open", path });
        // Captures the text after the stamp's hex value up to the next whitespace; no match gives
        // an empty string, which fails the StartsWith check.
        string Stamp(string text) => System.Text.RegularExpressions.Regex.Match(text, @"时间戳\s*: 0xFCBFE82E \((\S+)").Groups[1].Value;
        var item = Stamp(helper.Text(new { cmd = "metadata", group = "pe", index = 1 }));
        Assert.StartsWith("2104-05-", item);
        // The full pe report must show the same date as the single file-header item.
        Assert.Equal(item, Stamp(helper.Text(new { cmd = "metadata", group = "pe" })));
    }

    [Fact]
    public void AssemblyInfoNamesThePublicKeyToken()
    {
        using var helper = new HelperClient();
        // The dnlib.dll in the output folder has a public key token, while the sample shows null;
        // opening a second file in the same helper replaces the first.
        helper.Data(new { cmd = "open", path = Path.Combine(Folder, "dnlib.dll") });
        Assert.Contains("PublicKeyToken=50e96378b6e77999\n", helper.Text(new { cmd = "metadata", group = "assemblyinfo" }));
        helper.Data(new { cmd = "open", path = Sample });
        Assert.Contains("PublicKeyToken=null\n", helper.Text(new { cmd = "metadata", group = "assemblyinfo" }));
    }

    [Fact]
    public void ReferencedAssemblyIsBrowsedDecompiledAndListed()
    {
        using var helper = new HelperClient();
        helper.Data(new { cmd = "open", path = Path.Combine(Folder, "ILWorkbench.Helper.dll") });
        var references = helper.Data(new { cmd = "children", group = "references" })["children"]!.AsArray();
        // Single also asserts that exactly one reference is named dnlib.
        var dnlib = references.Single(reference => reference!["name"]!.GetValue<string>() == "dnlib")!;
        Assert.True(dnlib["expandable"]!.GetValue<bool>());
        var index = dnlib["index"]!.GetValue<int>();

        var browsed = helper.Data(new { cmd = "assembly", index });
        Assert.Equal("dnlib", browsed["name"]!.GetValue<string>());
        var token = TokenOf(browsed, "method", "get_IsPublic");
        var decompiled = helper.Data(new { cmd = "decompile", @ref = index, token });
        Assert.Contains("return", decompiled["text"]!.GetValue<string>());
        Assert.Contains("dnlib.dll", decompiled["note"]!.GetValue<string>());
        var il = helper.Data(new { cmd = "il", @ref = index, token });
        Assert.False(il["editable"]!.GetValue<bool>());
        Assert.Contains("ret", il["text"]!.GetValue<string>());
    }

    [Fact]
    public void DecompileAndIlTakeNumberOrHexToken()
    {
        using var helper = new HelperClient();
        var tree = helper.Data(new { cmd = "open", path = Sample })["tree"]!;
        var token = TokenOf(tree, "method", "SecretMessage");
        // Drops the first two characters of the token string and reads the rest as hex, so a token
        // written 0x06000002 gives 100663298.
        var number = Convert.ToUInt32(token[2..], 16);

        var text = helper.Text(new { cmd = "decompile", token });
        Assert.Contains("return \"the original secret\";", text);
        // The numeric form must give exactly the same text as the string form.
        Assert.Equal(text, helper.Text(new { cmd = "decompile", token = number }));
        var il = helper.Text(new { cmd = "il", token });
        Assert.StartsWith("IL_0000: ldstr \"the original secret\"", il);
        Assert.Equal(il, helper.Text(new { cmd = "il", token = number }));
    }

    [Fact]
    public void IlEditsShowBeforeSave()
    {
        using var helper = new HelperClient();
        var token = TokenOf(helper.Data(new { cmd = "open", path = FreshSample() })["tree"]!, "method", "Describe");
        // Offsets are read afresh before each edit, because an inserted or removed instruction
        // shifts the ones after it.
        int OffsetOf(string opcode) => helper.Data(new { cmd = "il", token })["instructions"]!.AsArray()
            .First(instruction => instruction!["opcode"]!.GetValue<string>() == opcode)!["offset"]!.GetValue<int>();
        string Il() => helper.Text(new { cmd = "il", token });
        string Decompiled() => helper.Text(new { cmd = "decompile", token });

        helper.Data(new { cmd = "setConstant", token, offset = OffsetOf("ldc.i4.3"), value = 7 });
        Assert.Contains("ldc.i4.7", Il());
        Assert.Contains("int num = 7;", Decompiled());

        // Turning cgt into clt flips the comparison to count < num.
        helper.Data(new { cmd = "replaceInstruction", token, offset = OffsetOf("cgt"), opcode = "clt" });
        Assert.Contains("clt", Il());
        Assert.Contains("count < num", Decompiled());

        // Inserting neg before the store makes the stored constant -7; removing it again restores
        // 7.
        helper.Data(new { cmd = "insertInstruction", token, beforeOffset = OffsetOf("stloc.0"), opcode = "neg" });
        Assert.Contains("neg", Il());
        Assert.Contains("int num = -7;", Decompiled());

        helper.Data(new { cmd = "removeInstruction", token, offset = OffsetOf("neg") });
        Assert.DoesNotContain("neg", Il());
        Assert.Contains("int num = 7;", Decompiled());

        // Switch cases, handler bounds and jumps follow a replaced or removed instruction; edits go
        // from the end so that the offsets read first stay valid.
        var spell = TokenOf(helper.Data(new { cmd = "tree" }), "method", "Spell");
        var listed = helper.Data(new { cmd = "il", token = spell })["instructions"]!.AsArray();
        // Nth picks the n-th instruction with that opcode, counting from 0, in the listing read
        // once above.
        int Nth(string opcode, int n) => listed.Where(instruction => instruction!["opcode"]!.GetValue<string>() == opcode).ElementAt(n)!["offset"]!.GetValue<int>();
        // Replacing an instruction with one of the same opcode still swaps the instruction, and
        // the catch clause must survive this for the final check to pass.
        helper.Data(new { cmd = "replaceInstruction", token = spell, offset = Nth("pop", 0), opcode = "pop" });
        // The third nop goes before the second, so the second's listed offset is still correct.
        helper.Data(new { cmd = "removeInstruction", token = spell, offset = Nth("nop", 2) });
        helper.Data(new { cmd = "replaceInstruction", token = spell, offset = Nth("ldstr", 0), opcode = "ldstr", operand = "nil" });
        helper.Data(new { cmd = "removeInstruction", token = spell, offset = Nth("nop", 1) });
        var spelled = helper.Text(new { cmd = "decompile", token = spell });
        Assert.Contains("case 0:\n\t\t\treturn \"nil\";", spelled);
        Assert.Contains("catch (FormatException)", spelled);
    }

    [Fact]
    public void StructureEditsChangeTreeAndDecompiledText()
    {
        using var helper = new HelperClient();
        var banner = TokenOf(helper.Data(new { cmd = "open", path = FreshSample() })["tree"]!, "type", "Banner");
        string Banner() => helper.Text(new { cmd = "decompile", token = banner });

        var before = helper.Data(new { cmd = "tree" }).ToJsonString();
        // The bad parameter name fails the whole request, and the tree JSON must stay unchanged
        // character for character.
        Assert.Equal("cannot resolve type: No.Such", helper.Error(new { cmd = "addMethod", typeToken = banner, name = "Bad", returnType = "System.Int32", parameters = new[] { "No.Such" } }));
        Assert.Equal(before, helper.Data(new { cmd = "tree" }).ToJsonString());

        var tree = helper.Data(new { cmd = "addField", typeToken = banner, name = "Count", fieldType = "System.Int64", isStatic = true })["tree"]!;
        TokenOf(tree, "field", "Count");
        Assert.Contains("public static long Count;", Banner());

        tree = helper.Data(new { cmd = "addMethod", typeToken = banner, name = "Zero", returnType = "System.Double", parameters = new[] { "SampleLib.Banner" } })["tree"]!;
        TokenOf(tree, "method", "Zero");
        Assert.Contains("public double Zero(Banner P_0)", Banner());
        helper.Data(new { cmd = "addMethod", typeToken = banner, name = "Flag", returnType = "System.Boolean", bodyKind = "constant", constant = "true", isPublic = false });
        Assert.Contains("private bool Flag()", Banner());
        Assert.Contains("return true;", Banner());
        Assert.StartsWith("unknown body kind", helper.Error(new { cmd = "addMethod", typeToken = banner, name = "X", returnType = "System.Int32", bodyKind = "random" }));

        var added = helper.Data(new { cmd = "addType", @namespace = "Extra", name = "Point", kind = "struct" });
        var point = TokenOf(added["tree"]!, "type", "Point");
        // The new type gets its own token at once, and the reply text includes it.
        Assert.NotEqual(banner, point);
        Assert.Contains("public struct Point", helper.Text(new { cmd = "decompile", token = point }));
        Assert.Contains(point, added["text"]!.GetValue<string>());

        // Render's token comes from a tree returned after additions, and removeMember still
        // accepts it.
        var render = TokenOf(tree, "method", "Render");
        Assert.Null(Find(helper.Data(new { cmd = "removeMember", token = render })["tree"]!, "method", "Render"));
        Assert.DoesNotContain("Render", Banner());

        Assert.Null(Find(helper.Data(new { cmd = "removeType", token = point })["tree"]!, "type", "Point"));
        // Once the type is removed, its token no longer resolves for later requests.
        Assert.Equal("no type with token " + point, helper.Error(new { cmd = "addField", typeToken = point, name = "F", fieldType = "System.Int32" }));
    }

    [Fact]
    public void SaveKeepsTokensAfterAdditionsAndRenumbersAfterRemoval()
    {
        using var helper = new HelperClient();
        var source = FreshSample();
        var tree = helper.Data(new { cmd = "open", path = source })["tree"]!;
        var banner = TokenOf(tree, "type", "Banner");
        // Tokens of existing methods, recorded before any change.
        var tokens = new[] { "Render", "SecretMessage", "Describe" }.ToDictionary(name => name, name => TokenOf(tree, "method", name));
        helper.Data(new { cmd = "addMethod", typeToken = banner, name = "Answer", returnType = "System.String", bodyKind = "constant", constant = "forty-two" });
        helper.Data(new { cmd = "addType", @namespace = "SampleLib", name = "Added" });

        // The test does not create the saved folder before asking the helper to save there.
        var savedPath = Path.Combine(Path.GetDirectoryName(source)!, "saved", "SampleLib.dll");
        var saved = helper.Data(new { cmd = "save", path = savedPath });
        // Additions alone must not renumber, so every recorded method keeps its token in the saved
        // tree.
        Assert.False(saved["renumbered"]!.GetValue<bool>());
        foreach (var (name, token) in tokens)
            Assert.Equal(token, TokenOf(saved["tree"]!, "method", name));

        // A second helper reads the saved file from disk, apart from the first session's state.
        using (var fresh = new HelperClient())
        {
            var reopened = fresh.Data(new { cmd = "open", path = savedPath })["tree"]!;
            TokenOf(reopened, "type", "Added");
            Assert.Contains("return \"forty-two\";", fresh.Text(new { cmd = "decompile", token = TokenOf(reopened, "method", "Answer") }));
        }

        helper.Data(new { cmd = "removeMember", token = tokens["Render"] });
        // After a removal, the save reports renumbered; this save gives no path.
        Assert.True(helper.Data(new { cmd = "save" })["renumbered"]!.GetValue<bool>());
    }

    [Fact]
    public void CancelStopsALongDecompile()
    {
        using var helper = new HelperClient();
        var tree = helper.Data(new { cmd = "open", path = Decompiler })["tree"]!;
        helper.SendLine($"{{\"id\":7,\"cmd\":\"decompile\",\"token\":\"{TokenOf(tree, "type", "ExpressionBuilder")}\"}}");
        Thread.Sleep(500);
        // Both replies are read and told apart by id, so either order is accepted.
        var replies = new[] { helper.Call(new { id = 8, cmd = "cancel" }), helper.ReadReply() };
        Assert.True(replies.Single(reply => reply["id"]!.GetValue<int>() == 8)["data"]!["cancelled"]!.GetValue<bool>());
        Assert.Equal("cancelled", replies.Single(reply => reply["id"]!.GetValue<int>() == 7)["error"]!.GetValue<string>());
    }

    [Fact]
    public void BadLinesAndUnknownCommandsAreErrors()
    {
        using var helper = new HelperClient();
        helper.SendLine("this is not json");
        var reply = helper.ReadReply();
        // A line that is not JSON is answered with id 0.
        Assert.Equal(0, reply["id"]!.GetValue<int>());
        Assert.StartsWith("bad request", reply["error"]!.GetValue<string>());
        Assert.Equal("unknown cmd: nothing", helper.Error(new { id = 3, cmd = "nothing" }));
        // Ids that are not integers are answered with id 0, and a cmd that is not a string is an
        // error.
        Assert.Equal(0, helper.Call(new { id = "x", cmd = "ping" })["id"]!.GetValue<int>());
        Assert.Equal(0, helper.Call(new { id = 1.5, cmd = "cancel" })["id"]!.GetValue<int>());
        helper.Error(new { id = 4, cmd = 5 });
    }

    [Fact]
    public void ListenServesOneLoopbackConnection()
    {
        var handshake = Path.Combine(Directory.CreateTempSubdirectory("ilwb-test-").FullName, "handshake.json");
        using var helper = new HelperClient("--listen", handshake);
        // Polls every 50 ms until the file exists and is not empty, failing after 20 seconds; the
        // length check avoids parsing a file that has no content yet.
        for (var waited = 0; !File.Exists(handshake) || new FileInfo(handshake).Length == 0; waited += 50)
        {
            Assert.True(waited < 20000, "no handshake file");
            Thread.Sleep(50);
        }

        var published = JsonNode.Parse(File.ReadAllText(handshake))!;
        // The handshake carries the helper's pid and the loopback port it listens on.
        Assert.Equal(helper.Process.Id, published["pid"]!.GetValue<int>());
        using var client = new TcpClient("127.0.0.1", published["port"]!.GetValue<int>());
        using var stream = client.GetStream();
        // AutoFlush sends each request line at once, so ReadLine does not wait on data still
        // buffered.
        using var writer = new StreamWriter(stream) { AutoFlush = true };
        using var reader = new StreamReader(stream);
        writer.WriteLine("{\"id\":1,\"cmd\":\"ping\"}");
        Assert.True(JsonNode.Parse(reader.ReadLine()!)!["data"]!["pong"]!.GetValue<bool>());
    }
}
